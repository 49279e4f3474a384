/*
 * Describes a repository revision's stored files as a dictionary of KeyInfo records (location,
 * checksums, revision, pre-upload key) keyed by object key, and resolves a package's KeyInfo from
 * it. The file format version is not stored as a field: Version parses it from whichever entry's
 * key ends with ".version" and caches it. GetKeyInfo(Guid) uses that version's major number to
 * choose between the version 9 key layout and the version 10+ bundle layout. GenerationManifest
 * separately pairs a revision number with a page-name-to-proto-id map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValdeRo.Constants;

namespace ValdeRo.Model.NH
{
    public class KeyInfo
    {
        public string Key { get; set; }
        public int Revision { get; set; }
        public string Url { get; set; }
        public string Checksum { get; set; }
        public string ZipChecksum { get; set; }

        public string PreUploadKey { get; set; }

    }

    public class Manifest
    {
        public bool OutDate;
        public string CommitAuthor { get; set; }
        public Guid CommitAuthorId { get; set; }
        public Guid RepositoryId { get; set; }
        public int Revision { get; set; }

        /// <summary>
        /// Maps S3 file objects to url, checksums, and revisions.
        /// </summary>
        public Dictionary<string, KeyInfo> KeyInfos { get; set; }

        /// <summary>
        /// Returns null when the key is absent.
        /// </summary>
        public KeyInfo GetKeyInfo(string key)
        {
            KeyInfos.TryGetValue(key, out var value);
            return value;
        }

        /// <summary>
        /// Retrieves the correct KeyInfo object based on file format version, ie. joins the filename on and matches the id
        /// </summary>
        public KeyInfo GetKeyInfo(Guid packageId)
        {
            KeyInfo value = null;
            // Major 9 takes the package-key layout and 10 and above take the bundle layout; lower
            // majors throw.
            if (Version.Major == 9) // AX 9.0
            {
                value = Get9KeyInfo(packageId);
            }
            else if (Version.Major >= 10)
            {
                value = Get10KeyInfo(packageId);
            }
            else
            {
                throw new ArgumentOutOfRangeException($"Can't get KeyInfo for file version {Version}");
            }
            return value;
        }

        /// <summary>
        /// Multibundle version
        /// </summary>
        private KeyInfo Get10KeyInfo(Guid packageId)
        {
            return GetKeyInfo(packageId.ToString("N") + "/bundle");
        }

        /// <summary>
        /// Gets KeyInfo for AX 9 (8 & 9) Repositories, which have package id in the key prefix, eg. /Files/Packages/GUID/agile.json or /Global/Packages/GUID/default.json
        /// </summary>
        private KeyInfo Get9KeyInfo(Guid packageId)
        {
            var packageKey = packageId.ToString("N") + "/package";
            // An exact "<id>/package" key wins; otherwise the first key ending in it, such as one
            // with a path prefix, is used, or null if none matches.
            var result = GetKeyInfo(packageKey);
            if (result != null)
            {
                return result;
            }
            return KeyInfos.FirstOrDefault(kvp => kvp.Key.EndsWith(packageKey)).Value;
        }

        [JsonIgnore]
        // ReSharper disable once InconsistentNaming
        private Version _Version;
        [JsonIgnore]
        public Version Version
        {
            get
            {
                // Parsed once and cached, so later changes to KeyInfos are not seen; with no
                // ".version" entry this line throws.
                if (_Version == null)
                {
                    var versionKey = GetVersionFile().Key;
                    // Uses the KeyInfo's own Key cut before ".version": "10.2.version" gives major
                    // 10, minor 2.
                    var withoutExt = versionKey.Remove(versionKey.IndexOf(".version"));
                    _Version = Version.Parse(withoutExt);
                }

                return _Version;
            }
        }

        public KeyInfo GetVersionFile() => KeyInfos.Where(kvp => kvp.Key.EndsWith(".version")).FirstOrDefault().Value;

        public string ServerVersion { get; private set; } = AxConstants.TEAM_VERSION;
    }
    public class GenerationManifest
    {
        public int Revision { get; set; }
        public Dictionary<string, Guid> PageNameToProtoId { get; set; } = new Dictionary<string, Guid>();
    }

}
