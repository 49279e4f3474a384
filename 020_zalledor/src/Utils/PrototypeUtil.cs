/*
 * Helpers for accepting and generating uploaded prototype files. CheckFileToUploadForErrors
 * screens an upload by type, size, version and enterprise licensing. To do so it reads the file's
 * metadata and design-document streams through the stream-based GetFileVersion, which handles
 * either a zip archive or a compact archive located through part offsets. GeneratePrototypeAsync
 * then copies the stream to a temporary file and stores it. It points the shortcut at the
 * prototype, commits the session's transaction and starts the generator. The static members build
 * file names, path tests, prototype types, daily access tokens and failure responses for callers.
 */
using System.Text;
using System.Security.Cryptography;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Constants;
using ValdeRo.Model.NH;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using NHibernate;
using ValdeRo.Utility;
using System.Net;
using ValdeRo.Shared.Models;
using zalledor.Models;
using Microsoft.AspNetCore.Http;
using System.Net.Http;
using System.Linq;
using Microsoft.Extensions.Primitives;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using static ValdeRo.Constants.AxConstants;

namespace zalledor.Utils
{
    public class PrototypeUtil
    {
        /// <summary>
        /// Characters a prototype name may not contain: SanitizeFileName replaces each one with
        /// '-', and CheckPrototypeName reports the first one found.
        /// </summary>
        public static readonly char[] INVALID_CHARACTERS = [];

        private const string TOKEN_FORMAT_STRING = "axtoken*@*{0}*@*{1}";

        /// <summary>
        /// Matches a name ending in 'p', three digits and an image extension, such as
        /// 'shapep001.png'; GenerateToken uses it to strip that subimage suffix.
        /// </summary>
        private const string compoundVectorSubimageRegex = @"p[0-9][0-9][0-9]\.(png|jpg|jpeg|gif)$";

        private readonly GeneratorLauncher _GeneratorLauncher;

        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Normalizes a prototype path (decodes URL encoding and normalizes Unicode to NFC).
        /// </summary>
        public static string NormalizePrototypePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            // URL decode if the string contains encoded characters (e.g., %C3%A9 -> é)
            if (path.Contains('%', StringComparison.Ordinal))
            {
                try
                {
                    // Decoding happens only when a '%' is present, so a path holding only '+'
                    // keeps it; once decoding runs, any '+' also becomes a space.
                    path = WebUtility.UrlDecode(path);
                }
                catch
                {
                    // If decoding fails, continue with original string
                }
            }

            // Normalize to NFC (Canonical Decomposition, followed by Canonical Composition)
            return path.Normalize(NormalizationForm.FormC);
        }

        public PrototypeUtil(GeneratorLauncher generatorLauncher, IHttpClientFactory httpClientFactory)
        {
            _GeneratorLauncher = generatorLauncher;
            _httpClientFactory = httpClientFactory;
        }

        private async Task<(Version, Stream, Stream)> GetFileVersion(Stream fileStream, bool loadFileMeta)
        {
            byte[] signature = new byte[8];
            // Only the signature is read; the stream is then rewound so both archive readers start
            // at byte 0.
            fileStream.ReadExactly(signature, 0, 4);
            fileStream.Seek(0, SeekOrigin.Begin);
            Stream fileMetaStrem = null, fileStreamDesignDocument = null;
            uint fileSignature = BitConverter.ToUInt32(signature, 0);
            if (fileSignature == ZipConstants.LocalHeaderSignature)
            {
                Version fileVersionMax = new Version("0.0.0.0");
                fileStreamDesignDocument = null;
                fileMetaStrem = null;
                var zipFile = new ZipFile(fileStream);
                foreach (ZipEntry entry in zipFile)
                {
                    if (!entry.IsDirectory)
                    {
                        string name = entry.Name.ToLowerInvariant().Trim();
                        if (name.EndsWith(".version"))
                        {
                            // The suffix is stripped, so the rest of the name must parse as a
                            // Version or the constructor throws.
                            Version fileVersion = new Version(name.Substring(0, name.Length - ".version".Length));
                            if (fileVersion > fileVersionMax)
                            {
                                fileVersionMax = fileVersion;
                            }

                            // An entry is copied when it ties or beats the highest version so far,
                            // and a later, higher entry replaces the copy, so the stream matches
                            // the final maximum.
                            if (loadFileMeta && fileVersion == fileVersionMax)
                            {
                                using Stream entryStream = zipFile.GetInputStream(entry);
                                fileMetaStrem = new MemoryStream();
                                entryStream.CopyTo(fileMetaStrem);
                                fileMetaStrem.Seek(0, SeekOrigin.Begin);
                            }
                        }
                        // Matched on the lower-cased, trimmed name, so 'DesignDocument.rppkg'
                        // qualifies.
                        if (loadFileMeta && name.StartsWith("designdocument") && name.EndsWith(".rppkg"))
                        {
                            using Stream entryStream = zipFile.GetInputStream(entry);
                            fileStreamDesignDocument = new MemoryStream();
                            entryStream.CopyTo(fileStreamDesignDocument);
                            fileStreamDesignDocument.Seek(0, SeekOrigin.Begin);
                        }
                    }
                }
                // Rewinds the caller's stream after the ZipFile has read through it.
                fileStream.Position = 0L;
                return (fileVersionMax, fileMetaStrem, fileStreamDesignDocument);

            }

            // Compact archive path: the header gives the part table (name to offset) and the
            // offset those part offsets are relative to. This path fills both streams whatever
            // loadFileMeta says.
            var checkProtoPackageInformation = await CompactArchiveReader.LoadHeader(fileStream);
            ArchiveHeader archiveHeader = checkProtoPackageInformation.Item1;
            uint originalHeaderOffset = checkProtoPackageInformation.Item2;
            var packageRootDir = checkProtoPackageInformation.Item3;
            var parts = archiveHeader.root.parts;
            Version fileVersion1 = new Version("0.0.0.0");
            long fileMetadataOffset = 0;
            fileStreamDesignDocument = null;
            fileMetaStrem = null;
            foreach (var part in parts.Where(x => x.Key.EndsWith(".version")))
            {
                string name = part.Key;
                Version fileVersion = new Version(name.Substring(0, name.Length - ".version".Length));
                if (fileVersion > fileVersion1)
                {
                    fileVersion1 = fileVersion;
                    fileMetadataOffset = part.Value;
                }
            }
            // The part sits at its offset plus the header offset plus 8, e.g. 100 + 16 + 8 = 124;
            // there an 8-byte block is read, and bytes 4 to 7 give the length of the gzip data
            // that follows.
            fileStream.Seek(fileMetadataOffset + originalHeaderOffset + 8, SeekOrigin.Begin);

            fileStream.ReadExactly(signature, 0, 8);
            uint metadataSize = BitConverter.ToUInt32(signature, 4);
            byte[] metadata = new byte[metadataSize];
            fileStream.ReadExactly(metadata, 0, (int)metadataSize);
            fileMetaStrem = new GZipInputStream(new MemoryStream(metadata));

            // The design document is read the same way, from the part keyed 'DesignDocument'.
            long fileDesignDocumentOffset = parts["DesignDocument"];
            fileStream.Seek(fileDesignDocumentOffset + originalHeaderOffset + 8, SeekOrigin.Begin);
            fileStream.ReadExactly(signature, 0, 8);
            metadataSize = BitConverter.ToUInt32(signature, 4);
            metadata = new byte[metadataSize];
            fileStream.ReadExactly(metadata, 0, (int)metadataSize);
            fileStreamDesignDocument = new GZipInputStream(new MemoryStream(metadata));

            return (fileVersion1, fileMetaStrem, fileStreamDesignDocument);
        }

        /// <summary>
        /// Screens an upload and returns an empty string when it may proceed, otherwise a message
        /// for the user. Checks run in this order and the first failure decides: extension, size,
        /// minimum supported version, then on-prem version support or enterprise licensing. There
        /// is one side effect: an enterprise user without an active trial who publishes an
        /// Enterprise-edition file from RP is whitelisted instead of refused.
        /// </summary>
        public async Task<string> CheckFileToUploadForErrors(User uploadingUser, Guid subInstanceId,
            User destFilesystemUser, IFormFile fileToUpload, bool isCustomLoginPrototype = false, bool fromRp = false)
        {
            // No file at all fails the type check below.
            int extLocation = fileToUpload?.FileName.LastIndexOf('.') ?? -1;
            string fileTypeExtension = "";
            if (extLocation != -1)
            {
                // The extension after the last dot is compared case-sensitively, so 'plan.RP'
                // fails the type check.
                fileTypeExtension = fileToUpload.FileName.Substring(extLocation + 1);
            }
            // The limit is 1 MB for custom-login prototypes and 10 MB when there is no destination
            // user; otherwise it is the user's own limit. The display value is used only in the
            // message.
            int destMaxFileSize = isCustomLoginPrototype ? 1024 * 1024 : destFilesystemUser == null ? 1024 * 1024 * 10 : destFilesystemUser.GetActualMaxFileSize();
            int destMaxFileSizeDisplay = isCustomLoginPrototype ? 1024 * 1024 : destFilesystemUser == null ? 1024 * 1024 * 10 : destFilesystemUser.GetDisplayMaxFileSize();

            string errorString = "";
            if (extLocation == -1 || (!fileTypeExtension.Equals("rp") && !fileTypeExtension.Equals("rplib")))
            {
                errorString += "File type must be \"rp\" or \"rplib\". ";
            }
            else if (fileToUpload.Length > destMaxFileSize)
            {
                // Shows whole megabytes by integer division, e.g. 10485760 bytes shows as 10 MB; a
                // file exactly at the limit passes because the test is strictly greater.
                errorString = errorString + "File size must be less than " + (destMaxFileSizeDisplay / 1024 / 1024) + " MB. ";
            }
            if (!string.IsNullOrEmpty(errorString))
            {
                // Neither the wrong kind of file nor one too large is read.
                return errorString;
            }
            var streamcopy = new ChunkedMemoryStream();
            fileToUpload.CopyTo(streamcopy);
            fileToUpload.OpenReadStream().Position = streamcopy.Position = 0L;

            (Version? _, Stream metaStream, Stream docStream) = await GetFileVersion(fileToUpload.OpenReadStream(), true);
            fileToUpload.OpenReadStream().Seek(0L, SeekOrigin.Begin);

            // Parses the version from the BreakingChanges metadata, which the minimum-version and
            // CanGenerateFile checks compare against.
            AxVersion fileVersion = GetFileVersion(metaStream);

            if (AxConfig.Current.MinimalSupportedRpVersion != null && fileVersion < AxConfig.Current.MinimalSupportedRpVersion)
            {
                return "Please upgrade to RP 9 to continue publishing to Quaratia Cloud. Go to www.quaratia.com/8-to-9 for more info.";
            }

            // Licensing checks apply on-prem, or to an RP Enterprise user who is not whitelisted
            // and uploads into a sub-instance.
            if (AxConfig.ON_PREM || (subInstanceId != Guid.Empty && uploadingUser.IsRpEnterprise && !uploadingUser.IsWhitelisted))
            {
                // On-prem, files newer than this server's generator supports are refused.
                if (AxConfig.ON_PREM && !CanGenerateFile(fileVersion))
                {
                    return "Your Quaratia Cloud server has not been updated to support projects coming from this version of Quaratia RP. Please contact your system administrator to upgrade.";
                }
                else if (uploadingUser.IsRpEnterprise && !uploadingUser.IsWhitelisted && !isCustomLoginPrototype)
                {
                    if (!uploadingUser.IsTrialActive(subInstanceId))
                    {
                        // If the file is coming from "Files / Publish to Cloud", we premtively whitelist an enterprise user if they are using enterprise version.
                        if (fromRp && GetDocumentEdition(docStream, fileVersion) == RpEdition.Enterprise)
                        {
                            uploadingUser.Whitelist();
                        }
                        else
                        {
                            return "Your account needs an RP Publisher seat or an Quaratia RP Enterprise subscription. Please contact your admin of Quaratia Cloud.";
                        }
                    }
                }
            }
            // Still empty at this point, meaning the upload passed every check.
            return errorString;
        }

        /// <summary>
        /// Stores an uploaded prototype and starts its generation, returning the file's version.
        /// The temporary copy is what goes to storage. It is closed and deleted in the finally
        /// block whether the method succeeds or throws. The build number handed to the generator is
        /// the version's Revision, unless the options supply an override.
        /// </summary>
        public async Task<Version> GeneratePrototypeAsync(ShortcutKey shortcutKey, Stream prototypeFileStream, GeneratePrototypeOptions options)
        {
            Prototype prototypeToAdd = options.PrototypeToAdd;
            string prototypeFileName = options.PrototypeFileName;
            bool fromQuaratiaRp = options.FromQuaratiaRp;
            bool isPrototypeCreate = options.IsPrototypeCreate;
            ISession session = options.Session;
            bool isCustomLoginPrototype = options.IsCustomLoginPrototype;
            bool generateBasicLinks = options.GenerateBasicLinks;
            string prototypeConfigPkgId = options.PrototypeConfigPkgId;
            int? fileVersionOverride = options.FileVersionOverride;
            // the wait for the prototype to generate can sometimes be long
            // we're going to save the stream locally temporarily, so the 
            // connection can close. 
            var tempFileName = Path.GetTempFileName();
            Stream? streamcopy = null;
            try
            {
                streamcopy = System.IO.File.Create(tempFileName);
                await prototypeFileStream.CopyToAsync(streamcopy);
                await streamcopy.FlushAsync();
                streamcopy.Seek(0L, SeekOrigin.Begin);
                // The original stream is rewound for the version read, and the temporary copy is
                // rewound for the upload.
                prototypeFileStream.Position = 0L;

                (Version? fileVersion, Stream versionStream, Stream metaStream) = await GetFileVersion(prototypeFileStream, false);
                int fileVersionNumber = fileVersion.Revision;

                if (fileVersionOverride.HasValue)
                {
                    fileVersionNumber = fileVersionOverride.Value;
                }

                if (!string.IsNullOrEmpty(prototypeConfigPkgId))
                {
                    try
                    {
                        // A malformed package id throws inside Guid.Parse and is ignored, leaving
                        // the prototype's value as it was.
                        prototypeToAdd.PrototypeConfigPkgId = Guid.Parse(prototypeConfigPkgId);
                    }
                    catch
                    {
                    }
                }
                prototypeToAdd.FileName = SanitizeFileName(prototypeFileName);

                // Uploads the temporary copy, not the request stream.
                await AxStorage.UploadStreamToFileAsync(streamcopy, AxConfig.Current.S3RpFileBucket, prototypeToAdd.S3FileKey);

                if (isPrototypeCreate)
                {
                    // Fire-and-forget: the task is discarded so analytics never delay the upload,
                    // and SendGoogleAnalytics logs its own errors.
                    _ = SendGoogleAnalytics(fileVersionNumber, fromQuaratiaRp);
                }

                var mapping = shortcutKey.SetTargetPrototype(prototypeToAdd, session);
                ITransaction currentTrxn = session.GetCurrentTransaction();
                // The mapping is committed before the generator is launched with its id. A new
                // transaction is then begun so the session still has an open one afterwards.
                currentTrxn.Commit();

                session.BeginTransaction();
                await _GeneratorLauncher.Launch(shortcutKey, mapping.Id, fileVersionNumber, isCustomLoginPrototype, generateBasicLinks);

                return fileVersion;
            }
            finally
            {
                if (streamcopy is not null)
                    streamcopy.Close();
                System.IO.File.Delete(tempFileName);
            }
        }

        /// <summary>
        /// Removes right-to-left marks and keeps only the last path segment, e.g. 'docs\plan.rp'
        /// becomes 'plan.rp'. It then replaces each invalid character with '-'.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            //Remove unicode control characters
            fileName = fileName.Replace("\u200F","");
            
            if (fileName.Contains('\\'))
            {
                fileName = fileName.Substring(fileName.LastIndexOf('\\') + 1);
            }
            else if (fileName.Contains('/'))
            {
                fileName = fileName.Substring(fileName.LastIndexOf('/') + 1);
            }

            foreach (char invalidChar in INVALID_CHARACTERS)
            {
                fileName = fileName.Replace(invalidChar, '-');
            }
            return fileName;
        }

        /// <summary>
        /// Reads the version from the first BreakingChanges/Change/Version element of the metadata
        /// XML. The XmlResolver is cleared so external resources referenced by the document are not
        /// fetched.
        /// </summary>
        private static AxVersion GetFileVersion(Stream versionFileStream)
        {
            using (XmlTextReader xml = new XmlTextReader(versionFileStream))
            {
                xml.XmlResolver = null;
                XDocument doc = XDocument.Load(xml);
                XElement breakingChanges = doc.Element("BreakingChanges").Element("Change").Element("Version");
                string versionStr = breakingChanges.Value;
                return new AxVersion(versionStr);
            }
        }

        /// <summary>
        /// Reads the edition the design document was saved with. RP 9 and later files hold the
        /// package directly, while RP 8 files wrap it in a multi-part store whose 'package' part is
        /// read. The edition comes from the first object context whose type is the design document.
        /// Older versions, or no such context, give Unknown.
        /// </summary>
        private static RpEdition GetDocumentEdition(Stream docPackageStream, AxVersion version)
        {
            if (version.Major >= AxVersion.RP9.Major)
            {
                PackagePersistenceContext p = (PackagePersistenceContext) BinaryPersistenceIO.Load(docPackageStream);
                foreach (var context in p.ObjectContexts)
                {
                    if ((string)context[AxConstants.TypeName] == AxConstants.DesignDocument)
                    {
                        return (RpEdition)(int) context[AxConstants.SavedEdition];
                    }
                }
            }
            else if(version.Major >= AxVersion.RP8.Major)
            {
                using (var ms = new MultiStore(docPackageStream))
                using (var stream = ms.GetPart("package"))
                {
                    PackagePersistenceContext p = (PackagePersistenceContext) BinaryPersistenceIO.Load(stream);
                    foreach (var context in p.ObjectContexts)
                    {
                        if ((string)context[AxConstants.TypeName] == AxConstants.DesignDocument)
                        {
                            return (RpEdition)(int) context[AxConstants.SavedEdition];
                        }
                    }
                }
            }
            return RpEdition.Unknown;
        }

        public static bool CanGenerateFile(AxVersion version)
        {
            // True when the file's version is not newer than the version this server generates.
            return version <= AxVersion.CurrentFileVersion;
        }

        public static bool CanGenerateTeamFile(AxVersion version)
        {
            return version <= AxVersion.CurrentTeamFileVersion;
        }

        /// <summary>
        /// Number of folder levels in a path: "a/b/" and "a/b" are 2, "" is 0, null stays null.
        /// </summary>
        public static int? GetPathDepth(string folderPath)
        {
            // Segments equal to '.' are not counted but '..' is, so './a/b' is 2 and 'a/../b' is
            // 3.
            return folderPath?.Split('/', StringSplitOptions.RemoveEmptyEntries).Count(part => part != ".");
        }

        private static readonly string[] RESOURCE_FOLDERS = { "resources/", "images/", "plugins/", "data/" };

        /// <summary>
        /// True for the support files of a generated prototype rather than its pages: the page files
        /// folder ("files/..." in new projects, any "..._files" folder in old ones) and the shared
        /// resources, images, plugins and data folders. Leading "./" and "../" are ignored.
        /// </summary>
        public static bool IsResourceRequestPath(string path, bool isAxRevisionFilesDir)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            var trimmed = path;
            // Each pass drops everything up to the first slash, so '../../images/a.png' becomes
            // 'images/a.png'.
            while (trimmed.StartsWith("./") || trimmed.StartsWith("../"))
            {
                trimmed = trimmed.Substring(trimmed.IndexOf('/') + 1);
            }

            // Old-style projects match a '_files/' folder anywhere in the path; new ones match
            // only a path starting with 'files/'.
            if (isAxRevisionFilesDir ? trimmed.Contains("_files/", StringComparison.OrdinalIgnoreCase) : trimmed.StartsWith("files/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return RESOURCE_FOLDERS.Any(folder => trimmed.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A prototype generated with a prototype configuration package carries its own theme.
        /// </summary>
        public static bool IsUsingCustomTheme(Prototype prototype)
        {
            return prototype?.PrototypeConfigPkgId != null;
        }

        public static PrototypeType GetPrototypeType(FileType shortcutType, bool isAdmin, Prototype prototype)
        {
            if (shortcutType == FileType.Expo)
            {
                return PrototypeType.Expo;
            }
            // Expo takes precedence over team; otherwise a team shortcut type, or a named
            // prototype marked as team, makes it a team project.
            return shortcutType.Team() || (prototype?.FileName != null && prototype.IsTeamPrototype) ? PrototypeType.TeamProject : PrototypeType.Prototype;
        }

        /// <summary>
        /// The page a folder-style (extensionless) link opens inside its folder.
        /// </summary>
        public static string GetFileSystemEntryName(PrototypeType prototypeType)
        {
            return prototypeType == PrototypeType.Expo ? "index.html" : "start.html";
        }

        /// <summary>
        /// Creates a prototype record for a stored revision and starts its generation, always
        /// returning an empty string. The file name combines the shortcut and revision, e.g.
        /// shortcut 'abc' with revision 12 gives 'repo_abc_12@'. As in GeneratePrototypeAsync, the
        /// mapping is committed before the launch and a new transaction is begun.
        /// </summary>
        public async Task<string> GenerateVersionsPrototype(ShortcutKey shortcutKey, int fileVersion, int revNum, ISession session, bool generateBasicLinks = false, string prototypeConfigPkgId = null)
		{
            Prototype newProto = new Prototype
            {
                FromRp = true,
                FileName = "repo_" + shortcutKey.Shortcut + "_" + revNum + "@"
            };
            if (!String.IsNullOrEmpty(prototypeConfigPkgId))
            {
                try
                {
                    newProto.PrototypeConfigPkgId = Guid.Parse(prototypeConfigPkgId);
                }
                catch
                {
                }
            }
            var mapping = shortcutKey.SetTargetPrototype(newProto, session);

            ITransaction currentTrxn = session.GetCurrentTransaction();
            currentTrxn.Commit();

            session.BeginTransaction();

            await _GeneratorLauncher.Launch(shortcutKey, mapping.Id, fileVersion, false, generateBasicLinks, true, revNum);

            return string.Empty;
		}
        
        /// <summary>
        /// Uses the first four characters of the target prototype's resource directory version as
        /// the build number, falling back to 2900 when none is recorded.
        /// </summary>
        public static int GetPrototypeFileVersion(ShortcutKey shortcutKey)
        {             
            string fileVersionString = shortcutKey.TargetPrototype.ResourceDirVersion;
            if (String.IsNullOrEmpty(fileVersionString))
            {
                fileVersionString = "2900";
            }

            // we want the first 4 numbers of the version (e.g. 2900)
            int fileVersion = Int32.Parse(fileVersionString.Substring(0, 4));
            return fileVersion;
        }

        /// <summary>
        /// Sends a new-project event with the build number and whether the project came from RP or
        /// the web. It is skipped on-prem. Any failure is logged and swallowed, which matters
        /// because the caller never awaits the task.
        /// </summary>
        private async Task SendGoogleAnalytics(int version, bool fromRp)
        {
            if (AxConfig.ON_PREM)
            {
                return;
            }

            try
            {
                string rpOrWeb = fromRp ? "RP" : "Web";

                var httpClient = _httpClientFactory.CreateClient();
                await GoogleAnalytics.SendEvent(httpClient, new GoogleAnalyticsEvent
                {
                    name = "cloud_new_project",
                    @params = new Dictionary<string, string>() {
                        { "rp_or_web", rpOrWeb },
                        { "build_number", version.ToString() }
                    }
                });
            }
            catch (Exception e)
            {
                Log.Error("Unable to send google analytics", e);
            }
        }

        /// <summary>
        /// Returns null while the destination user is under the entry limit, otherwise a failure
        /// response; the out parameter always receives the current count. With a limit of 50, for
        /// example, 49 files pass and 50 fail. RP clients get the message through FailWithMessage,
        /// while a current web user also gets the count in a VarsJs payload under 'userEntryCount'.
        /// </summary>
        public ResponseObject? CheckDestinationUserFileLimit(User destinationUser, Guid destinationSubInstanceId, bool isCurrentUser, ISession session, out int destinationUserEntryCount, bool fromQuaratiaRp)
        {
            // uses internal API and assumes user filesystem is loaded
            int numFiles = FilesystemNode.GetNumberOfFilesForUser(destinationUser, destinationSubInstanceId, false, false, session);

            int destUserEntryLimit = destinationUser.GetEntryLimit();

            destinationUserEntryCount = numFiles;

            if (numFiles >= destUserEntryLimit)
            {
                string errorMessage = isCurrentUser ?
                    "You have reached the " + destUserEntryLimit + " prototype limit for your account. Please delete some prototypes to proceed." :
                    "The owner of this workspace has reached the prototype limit for their account.";

                if(isCurrentUser)
                {
                    VarsJs varsJs = new VarsJs();
                    varsJs.Vars.Add("userEntryCount", numFiles.ToString());

                    return fromQuaratiaRp
                            ? FailWithMessage(errorMessage, fromQuaratiaRp)
                            : new ResponseObject<VarsJs>() { success = false, message = errorMessage, data = varsJs };
                }
                else
                {
                    return FailWithMessage(errorMessage, fromQuaratiaRp);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string when the name is valid, and reports only the first rule that
        /// fails. The access code is optional, but when given it needs at least 4 characters.
        /// </summary>
        public string CheckPrototypeName(string name, string password)
		{
            string errorString = "";
            if (String.IsNullOrEmpty(name))
            {
                errorString += "Please enter a name. ";
            }
            else if (name.Length > 248)
            {
                errorString += "Name is too long. ";
            }
            else if (name.IndexOfAny(INVALID_CHARACTERS) != -1)
            {
                errorString += "The name contains an invalid character: '" + name[name.IndexOfAny(INVALID_CHARACTERS)] + "'";
            }
            else if (!String.IsNullOrEmpty(password) && password.Length < 4)
            {
                errorString += "The access code must be at least 4 characters.";
            }
            return errorString;
		}

        /// <summary>
        /// Logs the exception with its context and returns the new id under which both log entries
        /// are written, so a caller can refer to them.
        /// </summary>
        public static Guid? LogVersionsErrorWithId(Exception ex, string functionName = "", ShortcutKey shortcut = null, string revision = "",
            string additionalMsg = "", string projectName = "", string callerClassName = "VersionsController")
        {
            Guid requestID = Guid.NewGuid();

            string errorMessage = string.Format("function: {0}; project name: {1}; shortcut: {2}; revision: {3}; additionalMsg: {4}\n",
                functionName, projectName, (shortcut == null ? "" : shortcut.Shortcut), revision, additionalMsg);

            Log.Error(requestID.ToString() + "\n" + "MORE DETAIL:   " + errorMessage + "\n", ex);
            Log.LogExceptionWithId(requestID, ex);

            return requestID;
        }

        /// <summary>
        /// Builds a daily access token for a path: a SHA-256 hash of the lower-cased path and the
        /// ticks of the chosen UTC day, returned as 64 uppercase hex characters. The same path gets
        /// a new token each UTC day. priorDay gives the previous day's token and takes precedence
        /// over perpetualForScreenshot, which uses a fixed date so its token never changes.
        /// </summary>
        public static string GenerateToken(string currentPath, bool priorDay = false, bool perpetualForScreenshot=false)
        {
            // "p___.ext" is a compound vector subimage
            Match compoundVectorSubimageMatch = Regex.Match(currentPath, compoundVectorSubimageRegex);
            if (compoundVectorSubimageMatch.Success)
            {
                // Replaces 'p', the three digits and the dot with a single dot, so 'shapep001.png'
                // and 'shapep002.png' both hash as 'shape.png' and share one token.
                currentPath = currentPath.Replace(compoundVectorSubimageMatch.Value.Substring(0, 5), ".");
            }

            DateTime utcDayToUse = CommonUtils.GetUtcDay();
            if(priorDay)
            {
                utcDayToUse = utcDayToUse.AddDays(-1);
            } else if (perpetualForScreenshot)
            {
                // Fixed date for longstanding screenshots.
                utcDayToUse = new DateTime(2016, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }

            // Lower-casing the path means paths that differ only in case get the same token.
            string tokenString = String.Format(TOKEN_FORMAT_STRING, currentPath.ToLowerInvariant(), utcDayToUse.Ticks);
            byte[] bytes = Encoding.UTF8.GetBytes(tokenString);
            byte[] hash = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// RP clients read errorMessage and other clients read message, so the text goes into only
        /// the field the caller reads.
        /// </summary>
        private ResponseObject FailWithMessage(string message, bool fromQuaratiaRp)
        {
            ResponseObject ret = new ResponseObject { success = false };
            if(fromQuaratiaRp)
            {
                ret.errorMessage = message;
            } else
            {
                ret.message = message;
            }
            return ret;
        }
    }
}
