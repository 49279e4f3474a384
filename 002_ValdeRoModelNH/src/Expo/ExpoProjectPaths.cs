/*
 * Builds the storage keys under which one project's files are kept. Every key is rooted at
 * S3BasePath and derived only from the project Id and the artboard, revision, pool or master
 * arguments.
 */
using System;

namespace ValdeRo.Model.NH.Expo
{
    public struct ExpoProjectPaths
    {
        public Guid Id { get; set; }

        public ExpoProjectPaths(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Splits the id's 32 plain hex digits into three two-digit levels ahead of the full id. An
        /// id starting 0123456789 gives expo/01/23/45/ followed by all 32 digits.
        /// </summary>
        public string S3BasePath
        {
            get
            {
                var idHex = Id.ToString("N");
                return string.Format("expo/{0}/{1}/{2}/{3}", idHex.Substring(0, 2), idHex.Substring(2, 2), idHex.Substring(4, 2), idHex);
            }
        }

        public string S3ArtboardFolderPath() => S3BasePath + "/artboards/";
        public string S3HotspotFolderPath => S3BasePath + "/hotspots/";
        public string S3MastersFolderPath => S3BasePath + "/masters/";

        /// <summary>
        /// Pads the number to four digits, so 7 gives revision_0007; larger numbers keep all their
        /// digits.
        /// </summary>
        public string S3RevisionFolder(int revNumber) => $"revision_{revNumber:0000}";
        /// <summary>
        /// Uses the Guid's default hyphenated form, unlike the plain hex in S3BasePath.
        /// </summary>
        public string S3ArtboardFolderPath(Guid abId, bool includeTrailingSlash = true) => $"{S3ArtboardFolderPath()}ab_{abId}{(includeTrailingSlash ? "/" : "")}";
        public string S3ArtboardRevisionFilePath(Guid abId) => S3ArtboardFolderPath(abId) + "revision.json";

        public string S3ArtboardFolderPath(Guid abId, int revNumber) => S3ArtboardFolderPath(abId) + S3RevisionFolder(revNumber) + "/";

        /// <summary>
        /// Example: revision 7 of artboard X gives base/artboards/ab_X/revision_0007/artboard.json.
        /// </summary>
        public string S3ArtboardFilePath(Guid abId, int revNumber) => S3ArtboardFolderPath(abId, revNumber) + "artboard.json";
        public string S3ProjectFilePath => S3BasePath + "/project.json";

        public string S3AssetFolderPath(Guid abId, int revNumber) => S3ArtboardFolderPath(abId, revNumber) + "asset/";

        public string S3AssetManifestPath(Guid abId, int revNumber) => S3ArtboardFolderPath(abId, revNumber) + "asset/manifest.json";
        public string S3AssetDataFolderPath(Guid abId, int revNumber) => S3ArtboardFolderPath(abId, revNumber) + "asset_data/";

        public string S3HotspotsFilePath(Guid poolId) => $"{S3HotspotFolderPath}action_{poolId}.json";

        /// <summary>
        /// ext is appended as given, so it must carry its own dot: ".png" gives base/image.png.
        /// </summary>
        public string S3BackgroundImgPath(string ext) => S3BasePath + "/image" + ext;
        public string S3MastersFilePath(Guid masterId) => $"{S3MastersFolderPath}master_{masterId}.json";
    }
}
