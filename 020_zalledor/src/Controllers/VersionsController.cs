/*
 * Serves the endpoints that desktop RP clients call to work with team projects stored as numbered
 * revisions, each revision holding a JSON manifest of file keys in a manifest bucket and file data
 * under repository base path/revision/key in a data bucket. LockFiles and DoCommit serialize
 * writers through one RepoTransaction row per repository, which TryTakeRepoTransaction inserts and
 * TryReleaseRepoTransaction deletes. A commit pre-uploads files with PreUpload, then Commit or
 * Revert hands DoCommit an action that writes the new manifest, and RevertCommitAndReturn undoes
 * work when a failure comes before the database commit. Read endpoints check the shortcut with
 * IsVersionShortcutValid and answer through JsonNet with manifests, lock maps, history or download
 * URLs, while DownloadRevision rebuilds a whole revision on disk as an archive file.
 */
using Quaratia.Cloud.Profiling;
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Middleware;
using zalledor.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Data.SqlClient;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using NHibernate;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Utility = ValdeRo.Utility.Utility;
using zalledor.Services;
using static zalledor.Services.PrototypeService;
using MessagePack;
using NHibernate.Criterion;
using NHibernate.Linq;
using static ValdeRo.Model.NH.Repository;
using static ValdeRo.Model.NH.User;
using System.Data.Common;
using NHibernate.Criterion;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using Microsoft.Extensions.Primitives;
using ValdeRo.Shared;
using static zalledor.Controllers.AdminController;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Linq.Expressions;
using zalledor.Services.Interfaces;
using Quaratia.Atlassian.Connect;

namespace zalledor.Controllers
{
    /// <summary>
    /// The form value limit is raised to one million because Commit receives one form value per key
    /// info and one per deleted key, and a large project can exceed the framework's default count.
    /// </summary>
    [IsAxversion]
    [RequestFormLimits(ValueCountLimit = 1000000)]
    [IgnoreCorsGate]
    public class VersionsController : Controller
    {
        /// <summary>
        /// Attempt count shared by the repo transaction loops, manifest saves and storage retries;
        /// with TIMEOUT_MS it bounds how long a request waits for a busy repository, roughly five
        /// tries spaced 501 ms apart.
        /// </summary>
        private const int RETRY_TIMES = 5;
        /// <summary>
        /// Milliseconds passed as the retry timeout to the storage helpers and waited between
        /// attempts to insert the repo transaction row.
        /// </summary>
        private const int TIMEOUT_MS  = 501;
        /// <summary>
        /// GetHistory passes this as the row limit to every revision query, so one call returns at
        /// most 100 revisions whatever range the client asks for.
        /// </summary>
        private const int HistLimit   = 100;
        /// <summary>
        /// Returned by CheckAccountLicense when an RP Enterprise user of a sub-instance is neither
        /// whitelisted nor in an active trial.
        /// </summary>
        private const string ACCOUNT_NEEDS_VERIFIED_MESSAGE = "Your account needs an RP Publisher seat or an Quaratia RP Enterprise subscription. Please contact your admin of Quaratia Cloud.";

        private readonly DbSessionManager _DbSessionManager;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly PrototypeUtil _PrototypeUtil;
        private readonly IPushNotificationsService _PushNotificationsService;
        private readonly IPrototypeService _PrototypeService;
        private readonly NotificationService _NotificationService;
        private readonly FeedService _FeedService;
        private readonly ShortcutKeyService _ShortcutKeyService;
        private readonly IIndexService _IndexService;
        private readonly AnalyticsService _AnalyticsService;
        private readonly FilesystemService _FilesystemService;
        /// <summary>
        /// Static flag read by InternalGetManifest to choose between presigned storage URLs and CDN
        /// URLs; the other endpoints read PrototypeService.LocalTestingAndCloud instead.
        /// </summary>
        private static bool LocalTestingAndCloud;

        /// <summary>
        /// Every dependency comes from the container and is kept for the request; the session
        /// manager is shared by each action so that explicit commits, cleanups and rollbacks act on
        /// the same NHibernate session.
        /// </summary>
        public VersionsController(DbSessionManager dbSessionManager, ProxyAuthentication proxyAuthentication, PrototypeUtil prototypeUtil, IPrototypeService prototypeService, IPushNotificationsService pushNotificationsService, NotificationService notificationService, FeedService feedService, ShortcutKeyService shortcutKeyService, IIndexService indexService, AnalyticsService analyticsService, FilesystemService filesystemService)
        {
            _DbSessionManager = dbSessionManager;
            _ProxyAuthentication = proxyAuthentication;
            _PrototypeUtil = prototypeUtil;
            _PrototypeService = prototypeService;
            _PushNotificationsService = pushNotificationsService;
            _NotificationService = notificationService;
            _FeedService = feedService;
            _ShortcutKeyService = shortcutKeyService;
            _IndexService = indexService;
            _AnalyticsService = analyticsService;
            _FilesystemService = filesystemService;
        }

        /// <summary>
        /// A null input gives null rather than an empty list; a string that is not a valid Guid
        /// makes the Guid constructor throw FormatException, which the calling action's catch turns
        /// into an exception response.
        /// </summary>
        private IEnumerable<Guid> ToGuid(IEnumerable<string> idStrings)
        {
            return idStrings?.Select(x => new Guid(x)).ToList();
        }

        /// <summary>
        /// Keeps set semantics so LockFiles can drop package ids with Remove and RemoveWhere; null
        /// passes through as null.
        /// </summary>
        private HashSet<Guid> ToGuid(HashSet<string> idStrings)
        {
            return idStrings?.Select(x => new Guid(x)).ToHashSet();
        }

        /// <summary>
        /// Serializes with Newtonsoft.Json into an RpResponseObject envelope and returns it as raw
        /// content, so the client always gets the same shape whether the call succeeded or not; the
        /// text goes into the message field, which also carries the server version for Available
        /// and the missing file key for GetUrlForFile.
        /// </summary>
        public static ActionResult JsonNet(object data, bool success = true, RpErrorTypes errorType = RpErrorTypes.None, string message = null, Guid? exceptionId = null, string newToken = null, DateTime? deletedOn = null)
        {
            var response = JsonConvert.SerializeObject(new RpResponseObject(success)
                                                       {
                                                           ExceptionId = exceptionId,
                                                           Payload     = data,
                                                           AuthToken   = newToken,
                                                           DeletedOn   = deletedOn,
                                                           ErrorType   = errorType,
                                                           message     = message
                                                       });

            return new ContentResult
                   {
                       Content     = response,
                       ContentType = "application/json"
                   };
        }

        /// <summary>
        /// Unlike JsonNet it returns a JsonResult and fills errorMessage rather than message; the
        /// ExceptionId lets a logged error be matched to what the client received.
        /// </summary>
        private static ActionResult ExceptionJsonNet(string errorMsg, Guid? exceptionId, object payload = null, RpErrorTypes errorType = RpErrorTypes.ValdeRoException)
        {
            RpResponseObject rpResponse = new RpResponseObject(false)
                                          {
                                              Payload      = payload,
                                              ErrorType    = errorType,
                                              errorMessage = errorMsg,
                                              ExceptionId  = exceptionId
                                          };
            return new JsonResult(rpResponse);
        }

        /// <summary>
        /// Checks run in a fixed order, so a missing key reports ShortcutNotExist before any
        /// repository check, and only a deleted shortcut fills deletedOn, which callers pass on so
        /// the client can show when deletion happened.
        /// </summary>
        private static bool IsVersionShortcutValid(ShortcutKey shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn)
        {
            errorType = RpErrorTypes.None;
            deletedOn = null;

            if (shortcutKey == null)
            {
                errorType = RpErrorTypes.ShortcutNotExist;
                return false;
            }

            if (shortcutKey.Repository == null)
            {
                errorType = RpErrorTypes.ShortcutHasNoRepository;
                return false;
            }

            if (shortcutKey.DeletedOn != null)
            {
                deletedOn = shortcutKey.DeletedOn;
                errorType = RpErrorTypes.ShortcutDeleted;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only on-premises servers reject file versions they cannot generate; cloud servers return
        /// true without inspecting the version.
        /// </summary>
        private static bool CanGenerateTeamFileVersion(AxVersion fileVersion, out RpErrorTypes errorType, out string errorMessage)
        {
            errorType    = RpErrorTypes.None;
            errorMessage = string.Empty;
            
            if (!AxConfig.ON_PREM)
                return true;

            if (!PrototypeUtil.CanGenerateTeamFile(fileVersion))
            {
                FileToNewError(out errorType, out errorMessage);
                return false;
            }
            return true;
        }

        /// <summary>
        /// When no minimum RP version is configured every repository passes; otherwise the
        /// repository must carry a non-empty RpVersion at or above the minimum.
        /// </summary>
        private static bool CanGenerateInRepo(Repository repo, out RpErrorTypes errorType, out string errorMessage)
        {
            errorType    = RpErrorTypes.None;
            errorMessage = string.Empty;

            var minVersionSupported = AxConfig.Current.MinimalSupportedRpVersion;
            if (minVersionSupported == null)
            {
                return true;
            }

            if (repo != null && !string.IsNullOrEmpty(repo.RpVersion) && new AxVersion(repo.RpVersion) >= minVersionSupported)
            {
                return true;
            }

            errorType    = RpErrorTypes.ValdeRoError;
            errorMessage = "Please upgrade to RP 9 to continue publishing to Quaratia Cloud. Go to www.vendor.example/8-to-9 for more info.";
            return false;
        }

        /// <summary>
        /// Shared error pair for a project file newer than this server can handle; used by
        /// CanGenerateTeamFileVersion.
        /// </summary>
        private static void FileToNewError(out RpErrorTypes errorType, out string errorMessage)
        {
            errorType    = RpErrorTypes.FileTooNew;
            errorMessage = "Your Quaratia Cloud server has not been updated to support projects coming from this version of Quaratia RP. Please contact your system administrator to upgrade.";
        }

        /// <summary>
        /// Creates a new team project: check the caller's role and licence, build and save a
        /// Repository, verify the RP and file versions, then create the shortcut node, keeping the
        /// session only when a shortcut was made.
        /// </summary>
        [HttpPost]
        [NodeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [MiddlewareFilter(typeof(RpVersionCheckPipeline))]
        [SubInstancePublisher]
        [LicenseAudit(isTeam: true)]
        [LicenseCheck]
        public async Task<ActionResult> Create(string token, User currentUser, string folderId, FilesystemNode fsNode, string projectName, FileType fileType = FileType.TeamRp, string password = null, string rpVersion = null)
        {

            // Runs before anything else so a request whose body user id disagrees with the
            // authenticated user is stopped before any row is created.
            await this.HttpContext.Request.CheckRequestUserIdIntegrity(currentUser.Id);

            ShortcutKey shortcut = null;
            try
            {
                // With no target folder the shortcut would go to the user's own default workspace,
                // which a sub-instance viewer may not create in.
                if (fsNode == null && currentUser.IsSubInstanceUser && currentUser.GetQuaratiaRpRole(this.HttpContext.GetSubInstanceGuid()) == UserQuaratiaRpRole.SubInstanceViewer)
                {
                    return JsonNet(null, success: false, errorType: RpErrorTypes.NoPermissionToAccess);
                }

                // Create is the one caller that passes true, so only here can an RP Enterprise
                // desktop client add its user to the whitelist instead of being refused.
                var accountErrorResult = CheckAccountLicense(currentUser, this.HttpContext.Request, true);
                if (accountErrorResult != null)
                {
                    return accountErrorResult;
                }

                var session = _DbSessionManager.Current();

                var repository = new Repository
                {
                    Name = projectName,
                    StatusChangedOn = DateTime.UtcNow,
                    RpVersion = rpVersion
                };

                // Checked before saving so a repository for an unsupported RP version is never
                // written.
                if (!CanGenerateInRepo(repository, out var errorType, out var errorMessage))
                {
                    return JsonNet(null, success: false, errorType: errorType, message: errorMessage);
                }
                
                // The repository must be saved before CreateVersionShortcut so the shortcut can
                // reference a persisted repository.
                session.Save(repository);

                // A null rpVersion is treated as file version 10.0.4 for the check; when the check
                // fails, shortcut stays null and the FileTooNew error set by the check is returned
                // below.
                if (CanGenerateTeamFileVersion(rpVersion == null ? AxVersion.FILE_VERSION_10_0_4 : new AxVersion(rpVersion), out errorType, out errorMessage))
                {
                    (shortcut, errorMessage, errorType) = await CreateVersionShortcut(currentUser, fsNode, projectName, password, repository, fileType, rpVersion != null);
                }

                // Only a created shortcut counts as success; any error path below leaves errorType
                // and errorMessage from whichever step failed.
                if (shortcut != null)
                {
                    _DbSessionManager.Cleanup();

                    return JsonNet(shortcut.Shortcut, success: true);
                }

                // The repository saved above belongs to the same session that is rolled back here.
                _DbSessionManager.Rollback();

                return JsonNet(null, success: false, errorType: errorType, message: errorMessage);
            }
            catch (Exception error)
            {
                // The project name is passed to the error logger in place of a revision context,
                // since no revision exists yet.
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VC.Create", shortcut, revision: "", additionalMsg: "", projectName, "VersionsController"));
            }
        }

        /// <summary>
        /// Returns a tuple instead of an ActionResult so Create can decide between cleanup and
        /// rollback; errorMessage is null only on success.
        /// </summary>
        public async Task<(ShortcutKey shortcut, string errorMessage, RpErrorTypes errorType)> CreateVersionShortcut(User currentUser, FilesystemNode fsfolder, string formName, string formPassword, Repository repo, FileType type = FileType.TeamRp, bool userOnly = false)
        {
            var session = _DbSessionManager.Current();
            // A user who has not listed their workspaces yet has no default workspace: it is made here, as listing makes it.
            fsfolder ??= Filesystem.GetUserDefaultFilesystem(currentUser, session) is { } defaultFilesystem
                ? FilesystemNode.GetRootFolderForFilesystem(defaultFilesystem, session)
                : (await _FilesystemService.CreateUserDefaultFilesystem(currentUser, this.HttpContext.GetSubInstanceGuid())).FilesystemFolder;
            // A deleted parent folder is reported with its full path as the message so the client
            // can name it.
            if (fsfolder.DeletedOn != null)
            {
                return (null, FilesystemNode.GetFullPath(fsfolder, session), RpErrorTypes.CreateShortCutParentDeleted);
            }

            // Passing whether the caller owns the destination lets the file limit check apply the
            // owner's tier when someone publishes into another user's workspace.
            var isShortcutOwner = fsfolder.Filesystem.User == currentUser;
            // CheckDestinationUserFileLimit returns a JsonResult wrapping a ResponseObject, which
            // is why the cast below can read its message.
            var check = this.CheckDestinationUserFileLimit(fsfolder.Filesystem.User, fsfolder.Filesystem.SubInstanceId,  isShortcutOwner, session);
            if (check != null)
            {
                var jsonResult = (JsonResult)check;
                return (null, ((ResponseObject)jsonResult.Value).message, RpErrorTypes.CloudPlusRequired);
            }

            // The shortcut service creates both the filesystem node and the shortcut key;
            // IsUserOnly is true when Create received an rpVersion.
            var createShortcutResult = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, fsfolder, type)
                                                                        {
                                                                            Name = formName,
                                                                            Password = formPassword,
                                                                            Repository = repo,
                                                                            IsUserOnly = userOnly
                                                                        });

            // Every failure from the shortcut service is reported as CloudPlusRequired, whatever
            // its cause, with the service's own message.
            if (!createShortcutResult.Success)
            {
                return (null, createShortcutResult.ErrorMessage, RpErrorTypes.CloudPlusRequired);
            }

            // The new node is indexed only after it exists, so a failed creation leaves nothing in
            // the search index.
            await _IndexService.IndexNewNode(createShortcutResult.FilesystemNode, currentUser);

            return (createShortcutResult.ShortcutKey, null, RpErrorTypes.None);
        }

        /// <summary>
        /// Wraps the utility's check so callers get either null, meaning the user is under the
        /// limit, or a ready JsonResult carrying the failure.
        /// </summary>
        private ActionResult CheckDestinationUserFileLimit(User destinationUser, Guid destinationSubInstanceId, bool isCurrentUser, NHibernate.ISession session, bool fromQuaratiaRp = false)
        {
            var result = this._PrototypeUtil.CheckDestinationUserFileLimit(destinationUser, destinationSubInstanceId, isCurrentUser, session, out var tier, fromQuaratiaRp);
            if (result != null)
            {
                return Json(result);
            }
            
            return null;
        }
        
        /// <summary>
        /// Lets clients probe the server; in read-only mode it answers success false with
        /// InReadonlyMode, and both answers carry the server version as the message.
        /// </summary>
        [AllowReadOnlyMode]
        public ActionResult Available()
        {
            return !AxConfig.Current.ReadOnlyMode ? JsonNet(true, true, RpErrorTypes.None, PublicConfiguration.ServerVersion.ToString()) : JsonNet(false, false, RpErrorTypes.InReadonlyMode, PublicConfiguration.ServerVersion.ToString());
        }


        /// <summary>
        /// Returns the manifest of one revision; getUrl asks the prototype service to attach
        /// download URLs to its key infos.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetManifestAtRevision(string shortcut, ShortcutKey shortcutKey, string token, int revision, bool getUrl)
        {
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                // The null session argument leaves the choice of database session to the prototype
                // service.
                var manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, revision, null, getUrl);
                return JsonNet(manifest);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VC.GetManifestAtRevision", shortcutKey, revision: revision.ToString(CultureInfo.InvariantCulture), additionalMsg: "getUrl: " + getUrl, "", "VersionsController"));
            }
        }

        /// <summary>
        /// Viewer variant that always asks for URLs and pairs the manifest with the shortcut name,
        /// so a viewer can open a project in one call.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetManifestAndNameForViewer(string shortcut, ShortcutKey shortcutKey, string token, int revision)
        {
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                var manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, revision, null, true);

                var reply = new AxPair<Manifest, string>(manifest, shortcutKey.Name);
                return JsonNet(reply);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VC.GetManifestAndNameForViewer", shortcutKey, revision: revision.ToString(CultureInfo.InvariantCulture), "", "", "VersionsController"));
            }
        }

        /// <summary>
        /// Finds the key of the version file at a revision; its file name carries the RP version
        /// the revision was saved with.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetVersionFile(string shortcut, ShortcutKey shortcutKey, string token, string revision)
        {
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                // The revision arrives as a string and is parsed here, so a non-numeric value
                // throws and goes to the catch block.
                var rev = int.Parse(revision);
                var manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, rev);

                // Takes the first key ending in ".version"; when none exists the client gets
                // CannotFindVersionFile instead of a null success.
                var versionFileKey = manifest.KeyInfos.Keys.FirstOrDefault(k => k.EndsWith(".version"));

                return versionFileKey != null ? JsonNet(versionFileKey) : JsonNet(null, success: false, errorType: RpErrorTypes.CannotFindVersionFile);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VC.GetVersionFile", shortcutKey, revision: revision, "", "", "VersionsController"));
            }
        }

        /// <summary>
        /// Builds a download URL for one file of a revision, matching the requested key by suffix.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetUrlForFile(string shortcut, ShortcutKey shortcutKey, string token, string fileKey, int revision)
        {
            KeyInfo fileInfo = null;

            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                var manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, revision);
                // The match uses EndsWith, so a short fileKey such as "page.html" matches the
                // first manifest key ending with it; when nothing matches, the default pair's
                // Value is null.
                fileInfo = manifest.KeyInfos.FirstOrDefault(k => k.Key.EndsWith(fileKey)).Value;

                if (fileInfo == null)
                {
                    return JsonNet(null, success: false, errorType: RpErrorTypes.CannotFindFileKeyFor, message: fileKey);
                }

                // Data objects live under base path/revision/key, where the revision is the one
                // that last wrote the file, not the revision asked for.
                var fileUrl = new[] { shortcutKey.Repository.S3TripletBasePath, "/", fileInfo.Revision.ToString(), "/", fileInfo.Key };
                string url;

                // In local testing the URL is a presigned storage link valid for 3600 seconds with
                // attachment disposition; otherwise it points to GetPackageFromKey on the versions
                // CDN with a token signed over the same path.
                if (PrototypeService.LocalTestingAndCloud)
                {
                    url = await Utility.RetryFunc(() => Task.FromResult(AxStorage.GetFileUrl(AxConfig.Current.VersionsDataBucket, string.Join("", fileUrl), 3600, ContentDisposition.Attachment)), numRetries: RETRY_TIMES, retryTimeout: TIMEOUT_MS);
                }
                else
                {
                    // GetPackageFromKey recomputes the token from the path, so the path in the URL
                    // must be exactly the string signed here.
                    url = this.HttpContext.ToVersionsCdnUrl("/versions/GetPackageFromKey/" + string.Concat(fileUrl) + "?token=" + PrototypeUtil.GenerateToken(string.Concat(fileUrl), false, false));
                }

                return JsonNet(url);
            }
            catch (Exception error)
            {

                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VC.GetUrlForFile", shortcutKey, revision: revision.ToString(CultureInfo.InvariantCulture), $"file key: {fileKey}; fileinfo rev: {(fileInfo != null ? fileInfo.Revision.ToString(CultureInfo.InvariantCulture) : "")}", "", "VersionsController"));
            }
        }

        /// <summary>
        /// Returns commit history between two revision numbers or two times, at most HistLimit
        /// entries.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetHistory(string shortcut, ShortcutKey shortcutKey, string token, string startRev, string endRev)
        {
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                var repo   = shortcutKey.Repository;
                var repoId = repo.Id;
                var sess   = _DbSessionManager.Current();

                var rev  = new List<Revision>();
                var revs = new[] { startRev, endRev };
                
                // The start value is tried as a revision number first, then as a date; if it
                // parses as neither, the list stays empty and an empty array is returned.
                if (int.TryParse(startRev, NumberStyles.Number, CultureInfo.InvariantCulture, out int endRevInt))
                {
                    int.TryParse(revs[1], NumberStyles.Number, CultureInfo.InvariantCulture, out var outRevInt);
                    // An end value of -1 means all revisions after the start; for example startRev
                    // "5" and endRev "-1" lists revisions from 5 on, while "5" and "9" uses the
                    // range query.
                    rev = outRevInt == -1 ?
                          Revision.GetAllRevisionsSince(sess, repoId, endRevInt, HistLimit).ToList() :
                          Revision.GetRevisionsBetweenNumber(sess, repoId, endRevInt, outRevInt, HistLimit).ToList();
                }
                else if (DateTime.TryParse(startRev, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime startTime))
                {
                    // If endRev does not parse as a date, endTime keeps DateTime.MinValue, the
                    // default TryParse leaves.
                    DateTime.TryParse(revs[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime endTime);
                    rev = Revision.GetRevisionsBetweenTime(sess, repoId, startTime, endTime, HistLimit).ToList();
                }

                var data = new List<object>();
                // Passes the revisions and a selector for their users to the proxy authentication
                // service before each author's DisplayEmail is read below.
                var userSses = await _ProxyAuthentication.SyncUserEmailAndGetSso(rev, r => r.User);

                foreach (var r in rev)
                {
                    // A changeset that does not parse is still sent, with whatever value TryParse
                    // left in its out parameter.
                    ChangesetExtensions.TryParse(r.Changeset, out var changeset);
                    data.Add(new
                    {
                        number = r.Number.ToString(CultureInfo.InvariantCulture),
                        time   = r.CreatedOn,
                        commitMsg = r.Message,
                        changeset,
                        author = r.User.DisplayEmail
                    });
                }

                return JsonNet(data);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VS.gethistory", shortcutKey, revision: "", additionalMsg: $"startRev:{startRev}; endRev:{endRev}", "", "VersionsController"));
            }
        }

        /// <summary>
        /// Polling endpoint: the client sends the time of its last check and gets nothing back
        /// unless the repository changed since.
        /// </summary>
        [AllowReadOnlyMode]
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> GetRepoStatusSince(string shortcut, ShortcutKey shortcutKey, User currentUser, string token, int revision, bool outDate, DateTime? lastChecked = null)
        {
            // we don't need to bother with going to the database if there haven't been any recent changes

            if (outDate || !lastChecked.HasValue || lastChecked < shortcutKey.Repository.StatusChangedOn)
            {
                // The shortcut is validated only on the slow path; the quick path reads
                // shortcutKey.Repository directly.
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                return await this.GetRepoStatus(shortcutKey, revision, outDate);
            }

            return JsonNet(null);
        }

        /// <summary>
        /// Returns locks, the status change time and, when the client is behind or ahead, a
        /// manifest.
        /// </summary>
        private async Task<ActionResult> GetRepoStatus(ShortcutKey shortcutKey, int revision, bool outDate)
        {
            var sess = _DbSessionManager.Current();

            // Lock info is always returned, even when no manifest is needed, since locks change
            // without a new revision.
            var locksForRepo = RepoLock.GetAllLocksOfRepo(sess, shortcutKey.Repository.Id);

            // Locks keyed by package id; a lock with no user falls back to its stored email and an
            // empty user id.
            var lockRet = locksForRepo.ToDictionary(repoLock => repoLock.PackageId,
                                                    repoLock => new RepoLock.LockInfo()
                                                                {
                                                                    Id = repoLock.Id,
                                                                    UserEmail = repoLock.User == null ? repoLock.UserEmail : repoLock.User.Email,
                                                                    UserId = repoLock.User == null ? Guid.Empty : repoLock.User.Id
                                                                });

            Manifest currentManifest = null;
            // An out-of-date client gets the latest manifest with URLs for every key, since -1 is
            // given as the comparison revision.
            if (outDate)
            {
                currentManifest = await _PrototypeService.GetManifest(shortcutKey.Repository, -1, sess, true, -1, true);
            }
            else
            {
                // With no revisions yet, latestRev is 0, so a client at revision 0 gets no
                // manifest.
                var latestRev = Revision.GetMaxRevision(sess, shortcutKey.Repository.Id)?.Number ?? 0;
                if (latestRev != revision)
                {
                    // For a client behind the server, only files changed since its revision need
                    // URLs; a client ahead of the server, for example at 9 while the latest is 7,
                    // gets -1 so every key gets one.
                    currentManifest = await _PrototypeService.GetManifest(shortcutKey.Repository, -1, sess, true, latestRev < revision ? -1 : revision, true);
                }
            }

            var jsonRet = new Dictionary<string, string>();
            if (currentManifest != null)
            {
                jsonRet.Add("manifest", JsonConvert.SerializeObject(currentManifest));
            }
            jsonRet.Add("lockInfos", JsonConvert.SerializeObject(lockRet));
            // The "u" format gives a sortable UTC string the client can send back as lastChecked
            // on its next poll.
            jsonRet.Add("statusChangedOn", shortcutKey.Repository.StatusChangedOn.ToString("u", CultureInfo.InvariantCulture));

            return JsonNet(jsonRet);
        }

        /// <summary>
        /// Profile lookup for the authenticated user, keyed by the token rather than an id.
        /// </summary>
        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [Authentication.Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> GetUserProfileByTokenSince(string token, User currentUser, DateTime? lastChecked = null)
        {
            return await this.GetUserProfileSince(currentUser.Id, lastChecked);
        }

        /// <summary>
        /// Profile lookup for any user id, allowed only through a valid shortcut.
        /// </summary>
        [HttpPost]
        [IsJson]
        [PrototypeLoad]
        [AllowReadOnlyMode]
        [Authentication.Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> GetUserProfileByIdSince(string shortcut, ShortcutKey shortcutKey, string token, Guid id, DateTime? lastChecked = null)
        {
            if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

            return await this.GetUserProfileSince(id, lastChecked);
        }

        /// <summary>
        /// Returns the user's SSO profile unless lastChecked shows the client already has the
        /// current one.
        /// </summary>
        private async Task<ActionResult> GetUserProfileSince(Guid userId, DateTime? lastChecked)
        {
            // The session is cleaned up before the remote profile call, which needs no database
            // work.
            this._DbSessionManager.Cleanup();
            var sso = await this._ProxyAuthentication.GetQuaratiaUsers(userId);
            // For example, with lastChecked at 10:00 and modifiedOn at 10:05 the profile is
            // returned; with no lastChecked it is always returned; with a null profile and a
            // lastChecked, null is returned.
            if (!lastChecked.HasValue || (sso != null && lastChecked < sso.modifiedOn))
            {
                return JsonNet(sso);
            }

            return JsonNet(null);
        }

        /// <summary>
        /// Returns the latest manifest together with every lock of the repository.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetStatus(string shortcut, ShortcutKey shortcutKey, string token)
        {
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);
                var session = _DbSessionManager.Current();

                var manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, -1, session);

                var repoId = shortcutKey.Repository.Id;
                var locksForRepo = RepoLock.GetAllLocksOfRepo(session, repoId);

                // Unlike GetRepoStatus, each lock is sent as a pair of holder email and lock id.
                var ret = locksForRepo.ToDictionary(rl => rl.PackageId, rl => new AxPair<string, Guid>(rl.User == null ? rl.UserEmail : rl.User.Email, rl.Id));
                var replyData = new
                {
                    manifest,
                    lockInfo = ret
                };

                return JsonNet(replyData);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VS.GetStatus", shortcutKey, "", "", "", "VersionsController"));
            }
        }

        /// <summary>
        /// Like GetRepoStatus but without locks, and open to filesystem viewers; getName adds the
        /// shortcut name.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetUpdateResult(string shortcut, ShortcutKey shortcutKey, string token, int revision, bool outDate, bool getName = false)
        {
            var latestRev = -1;
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

                var repoId = shortcutKey.Repository.Id;
                var session = _DbSessionManager.Current();
                // With no revisions the latest number is 0, which matches a client at 0.
                latestRev = Revision.GetMaxRevision(session, repoId)?.Number ?? 0;

                // An up-to-date client gets no manifest: a null payload, or the name with a null
                // manifest when getName is set.
                if (latestRev == revision && !outDate)
                {
                    if (!getName)
                    {
                        return JsonNet(null); //don't need a manifest at all
                    }
                    else
                    {
                        return JsonNet(new AxPair<Manifest, string>(null, shortcutKey.Name));
                    }

                }

                // The client's revision is passed as the comparison revision, or -1 when it is out
                // of date or ahead of the server, in which case it gets URLs for every file.
                var manifest = await _PrototypeService.GetManifest(shortcutKey.Repository, latestRev, session, true, outDate || latestRev < revision ? -1 : revision);
                if (!getName)
                {
                    return JsonNet(manifest);
                }
                return JsonNet(new AxPair<Manifest, string>(manifest, shortcutKey.Name));
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "VC.getUpdateResult", shortcutKey, revision.ToString(CultureInfo.InvariantCulture), $"outDate:{outDate}; latestRev: {latestRev.ToString(CultureInfo.InvariantCulture)}", "", "VersionsController"));
            }
        }

        /// <summary>
        /// Takes file locks for packages while holding the repository transaction, so lock changes
        /// do not interleave with a commit.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [SubInstancePublisher]
        [LicenseAudit(isTeam: true)]
        [LicenseCheck]
        public async Task<ActionResult> LockFiles(string shortcut, ShortcutKey shortcutKey, string token, User currentUser, bool force, int revision, HashSet<string> pkgIds)
        {
            // Licence and shortcut checks come before the repo transaction is taken, so a refused
            // request never holds it.
            var accountErrorResult = CheckAccountLicense(currentUser, this.HttpContext.Request);
            if (accountErrorResult != null)
            {
                return accountErrorResult;
            }

            if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

            bool haveRepoTran = false;

            var repoId = shortcutKey.Repository.Id;
            var session = _DbSessionManager.Current();

            try
            {
                // The set is mutated below: packages already locked, or whose forced unlock fails,
                // are removed before new locks are saved.
                var pkgIdGuids = ToGuid(pkgIds);
                var lockedFileInfo = new Dictionary<string, Guid>();

                // The client's revision is stored on the transaction row; when the row cannot be
                // taken the client gets RepoTranTaken.
                var (succeeded, errmsg) = await TryTakeRepoTransaction(session, repoId, revision);
                if (!succeeded)
                    return JsonNet(null, success: false, errorType: errmsg, deletedOn: deletedOn);
                // Marks that the repo transaction is held so the catch block knows to release it.
                haveRepoTran = true;


                // Reads the locks after the transaction is held so no other lock request can
                // change them in between.
                var allLocks = (RepoLock.GetAllLocksOfRepo(session, repoId)).ToList();
                var toRemove = new List<Guid>();

                // With force, existing locks on the requested packages are queued for removal and
                // retaken by this user; without it, already locked packages are skipped and stay
                // with their holder.
                if (force)
                {
                    toRemove.AddRange(allLocks.Select(fileLock => fileLock.PackageId).Where(pkgIdGuids.Contains));
                }
                else
                {
                    // For example, a request for packages A and B while A is locked by someone
                    // saves only B and returns only B's lock id.
                    foreach (var pkgId in allLocks.Select(fileLock => fileLock.PackageId).Where(pkgIdGuids.Contains))
                    {
                        pkgIdGuids.Remove(pkgId);
                    }
                }

                // When the forced unlock fails, those packages are dropped from the request so
                // their existing locks are left in place.
                if (toRemove.Any() && !InternalUnlock(session, repoId, toRemove, null, true))
                {
                    pkgIdGuids.RemoveWhere(toRemove.Contains);
                }


                // The pattern guards against both a null set and an empty one.
                if (pkgIdGuids is { Count: > 0 })
                {
                    try
                    {
                        foreach (var pkgId in pkgIdGuids)
                        {
                            var repoLock = new RepoLock
                                           {
                                               RepositoryId = repoId,
                                               PackageId = pkgId,
                                               User      = currentUser
                                           };
                            // The lock ids are keyed by package id in "N" form, 32 hex digits
                            // without dashes, which is how the client matches them.
                            var uuid = (Guid)session.Save(repoLock);
                            lockedFileInfo[pkgId.ToString("N")] = uuid;
                        }
                        // Bumping StatusChangedOn makes polling clients see the new locks through
                        // GetRepoStatusSince.
                        UpdateRepoModifiedTime(session, repoId);
                        // Committed at once so the locks are visible to other requests before the
                        // transaction row is deleted.
                        session.GetCurrentTransaction().Commit();
                        session.BeginTransaction();
                    }
                    catch (Exception)
                    {
                        // On a save failure no lock ids are returned and the error type becomes
                        // LockFileFailed, which the catch block sends as a plain failure.
                        _DbSessionManager.Rollback();
                        lockedFileInfo.Clear();
                        errorType = RpErrorTypes.LockFileFailed;
                        throw;
                    }
                }

                // A failed release throws so the outer catch logs it and tries once more.
                var removedRepoTransaction = await TryReleaseRepoTransaction(session, repoId);
                if (!removedRepoTransaction)
                {
                    throw new Exception("Remove repotran failed in LockFiles");
                }
                haveRepoTran = false;

                return JsonNet(lockedFileInfo);
            }
            catch (Exception error)
            {
                var additionalMessage = $"force:{force}; email:{(currentUser == null ? "" : currentUser.Email)}";
                var errorId = PrototypeUtil.LogVersionsErrorWithId(error, "VC.LockFiles", shortcutKey, revision: revision.ToString(CultureInfo.InvariantCulture), additionalMessage, "", "VersionsController");

                // Holds whether the repo transaction is still held; only then is a release
                // attempted.
                var haveException = haveRepoTran;
                if (haveException)
                {
                    var removedRepoTransaction = await TryReleaseRepoTransaction(session, repoId);
                    if (!removedRepoTransaction)
                    {
                        errorId = PrototypeUtil.LogVersionsErrorWithId(new Exception("Remove repotran failed in commit"), "VC.LockFiles", shortcutKey, revision: revision.ToString(CultureInfo.InvariantCulture), additionalMessage, "", "VersionsController");
                        errorType = RpErrorTypes.ValdeRoException;
                    }
                }

                // Known error types such as LockFileFailed go back as plain failures; unknown
                // ones, or a failed release, go back as an exception with the logged id.
                if (errorType != RpErrorTypes.None && errorType != RpErrorTypes.ValdeRoException)
                {
                    return JsonNet(null, success: false, errorType: errorType);
                }

                return ExceptionJsonNet(error.Message, errorId);
            }
        }

        /// <summary>
        /// Removes locks without taking the repo transaction; with force any holder's lock on the
        /// packages goes, otherwise only the matching user locks.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [SubInstancePublisher]
        [LicenseCheck]
        public ActionResult UnLockFiles(
            string shortcut,
            ShortcutKey shortcutKey,
            string token,
            bool force,
            IEnumerable<string> pkgIds,
            IEnumerable<string> dBIds)
        {
            Guid repoId = Guid.Empty;

            try
            {
                IEnumerable<Guid> pkgIdGuids = ToGuid(pkgIds);
                IEnumerable<Guid> dBidGuids = ToGuid(dBIds);

                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(false, success: false, errorType: errorType, deletedOn: deletedOn);

                repoId = shortcutKey.Repository.Id;
                var session = _DbSessionManager.Current();

                // InternalUnlock commits on its own and rolls back on failure, so this action has
                // no transaction work of its own.
                if(!InternalUnlock(session, repoId, pkgIdGuids, dBidGuids, force))
                {
                    return JsonNet(false, success: false, errorType: RpErrorTypes.UnlockFileFailed);
                }

                return JsonNet(true);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "vc.unlockfiles", shortcutKey, "", $"force: {force}, repoId: {repoId}", "", "VersionsController"), false);
            }
        }

        /// <summary>
        /// Makes a new revision whose manifest is a copy of an older one, renumbered; no file data
        /// is copied.
        /// </summary>
        private async Task<CommitActionResult> RevertManifest(ShortcutKey shortcutKey, int oldRevision, int newRevision)
        {
            var s3Path = shortcutKey.Repository.S3TripletBasePath;
            var revertToRevisionPath = $"{s3Path}/{oldRevision}";

            // The old manifest's key infos keep their own revisions, so the new revision serves
            // the data objects already stored under those older revision paths.
            var manifest = await PrototypeService.GetVersionsManifestAtPath(revertToRevisionPath, RETRY_TIMES, TIMEOUT_MS);
            manifest.Revision = newRevision;

            await SaveManifest(s3Path, manifest);

            // The empty key list means a failed revert commit deletes no data objects, only the
            // new revision row and manifest.
            return new CommitActionResult
            {
                ErrorType = null,
                SkipLog = false,
                UploadedKeys = [],
                NewManifest = manifest
            };
        }

        /// <summary>
        /// Commit action for a normal commit: merges the client's key infos into the previous
        /// manifest, places the file data under the new revision, and saves the manifest.
        /// </summary>
        private async Task<CommitActionResult> UpdateManifest(ShortcutKey shortcutKey, User currentUser, List<KeyInfo> keyInfos, HashSet<string> deletedKeys,
                                                              bool alreadySavedFiles, Revision currentRev, Revision newRevision)
        {
            RpErrorTypes? errorType = null;

            var skipLogException = false;

            // On a repository's first commit there is no previous manifest, so the new one holds
            // only the keys sent.
            var prevManifest = currentRev == null ? null : await _PrototypeService.GetManifest(shortcutKey.Repository, currentRev.Number);
            var uploadedKeys = new List<string>();

            // A null manifest means a file in the commit is older than the server's copy, so the
            // commit is refused.
            var (manifest, finalUploadedKeys) = TryGetNewManifest(shortcutKey.Repository, currentUser, keyInfos, newRevision.Number, deletedKeys, prevManifest, uploadedKeys);
            uploadedKeys = finalUploadedKeys;
            if (manifest == null)
            {
                errorType = RpErrorTypes.CommitFailed;
                skipLogException = false;
                throw new Exception("manifest is null");
            }

            var s3TripletBasePath = shortcutKey.Repository.S3TripletBasePath;

            // When the client already wrote the files to the data bucket, only their expected
            // paths are recorded so a failed commit can delete them.
            if (alreadySavedFiles)
            {
                uploadedKeys.AddRange(
                                      keyInfos.Select(info => s3TripletBasePath + "/" + newRevision.Number + "/" + info.Key)
                                     );
            }
            else
            {
                try
                {
                    // Otherwise each pre-uploaded object is copied into the data bucket, and the
                    // copied paths become the keys to delete on failure.
                    uploadedKeys = (await SaveFilesFromPreupload(keyInfos, s3TripletBasePath, newRevision, uploadedKeys)).ToList();
                }
                catch (Exception)
                {
                    errorType = RpErrorTypes.SaveFromPreuploadFailed;
                    throw;
                }
            }

            // The manifest is written last, after all data is in place, so a saved manifest never
            // points at files that were not stored.
            await SaveManifest(s3TripletBasePath, manifest);

            return new CommitActionResult
            {
                ErrorType = errorType,
                SkipLog = skipLogException,
                UploadedKeys = uploadedKeys,
                NewManifest = manifest
            };
        }
        
        /// <summary>
        /// Runs one commit: take the repo transaction, build the next revision, let commitAction
        /// write data and manifest, save the revision, notify and commit, then unlock files,
        /// release the transaction and generate the prototype. Failures before the database commit
        /// are undone through RevertCommitAndReturn.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [SubInstancePublisher]
        [LicenseCheck]
        private async Task<ActionResult> DoCommit(ShortcutKey shortcutKey, User currentUser, SsoResponse ssoResponse, string message, int clientRevision, int rpVersion, List<Guid> toUnlock, int? newMajorVersion, string changeset, Func<Revision, Revision, Task<CommitActionResult>> commitAction)
        {
            await this.HttpContext.Request.CheckRequestUserIdIntegrity(currentUser.Id);

            DateTime startTime = DateTime.UtcNow;

            // The shortcut is checked after the user id check and before the repo transaction, so
            // an invalid shortcut never holds it.
            if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);

            Guid repoId = shortcutKey.Repository.Id;
            var session = _DbSessionManager.Current();

            var uploadedKeys = new List<string>();
            Revision newRev = null;

            Manifest newManifest = null;

            var haveException = false;

            var canFailToLog = true;

            var committed = false;

            try
            {
                (bool succeeded, errorType) = await TryTakeRepoTransaction(session, repoId, 1);
                // A busy repository is reported with the error type set by TryTakeRepoTransaction,
                // normally RepoTranTaken.
                if (!succeeded)
                {
                    return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);
                }
                // Despite its name, this flag marks that the repo transaction is held, so the
                // catch block knows to release it.
                haveException = true;


                // The new number is one above the latest; for example with revision 7 present the
                // commit becomes 8, and an empty repository starts at 1.
                var currentRev = Revision.GetMaxRevision(session, repoId);
                var newRevisionNumber = 1;
                if (currentRev != null)
                {
                    newRevisionNumber = currentRev.Number + 1;
                }

                // The changeset is URL-decoded before parsing; the client sends it encoded.
                changeset = WebUtility.UrlDecode(changeset);
                ChangesetExtensions.TryParse(changeset, out Changeset changesetObj);
                // The changeset is stored only when it is valid for the message; with no message
                // the parsed changeset's text serves as the commit message, and with neither the
                // message is empty.
                newRev = new Revision
                         {
                             RepositoryId = repoId,
                             Changeset = changesetObj != null && changesetObj.IsValid(message) ? changeset : null,
                             Message = !string.IsNullOrEmpty(message) ? WebUtility.UrlDecode(message) : changesetObj != null ? changesetObj.Stringify() : string.Empty,
                             Number = newRevisionNumber,
                             User = currentUser,
                             NewMajorVersion = newMajorVersion
                         };

                // A major version change also updates the repository's RpVersion; major 8 is
                // stored as null, the value other code reads as RP 8.
                if (newMajorVersion.HasValue)
                {
                    shortcutKey.Repository.RpVersion = newMajorVersion.Value switch
                    {
                        8 => null,
                        _ => new AxVersion(newMajorVersion.Value, 0, 0, 0).ToString()
                    };

                    session.Update(shortcutKey.Repository);
                }

                
                // commitAction writes the data and manifest for the new number; its result can
                // switch off error logging, set the error type or override the RP version used for
                // generation.
                var commitActionResult = await commitAction(currentRev, newRev);
                if (commitActionResult.SkipLog)
                {
                    canFailToLog = false;
                }

                if (commitActionResult.ErrorType.HasValue)
                {
                    errorType = commitActionResult.ErrorType.Value;
                }

                if (commitActionResult.OverrideRpVersion.HasValue)
                {
                    rpVersion = commitActionResult.OverrideRpVersion.Value;
                }

                uploadedKeys = commitActionResult.UploadedKeys;
                newManifest = commitActionResult.NewManifest;

                // If the transaction row is gone, for example deleted as expired by another
                // request, nothing is saved.
                if (!HasRepoTran(session, repoId))
                {
                    return JsonNet(null, success: false, errorType: RpErrorTypes.RepoTranTaken);
                }

                // we don't want to even save if the repotran doesn't exist
                session.Save(newRev);

                // The feed item shows the message without the check-in wrapper tags.
                var text = UnwrapTeamProjectCheckin(newRev.Message);
                var action = newRev.IsInitial ? ShortcutItem.ShortcutAction.Create : ShortcutItem.ShortcutAction.Edit;
                await _FeedService.CreateEditDeleteShortcut(session, action, shortcutKey, currentUser, null, null, null, RichTextExtensions.Serialize(new RichText(text)), changesetObj);

                var commitNotificationOptions = new CommitNotificationOptions
                                                {
                                                    ShortcutId = shortcutKey.Id,
                                                    RevisionId = newRev.Id,
                                                    HostUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(this.HttpContext),
                                                    CreatorSso = ssoResponse
                                                };
                // Sent in the background so email delivery does not delay the commit.
                _NotificationService.SendCommitEmailInBackground(commitNotificationOptions);

                var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
                await _PushNotificationsService.ProjectChanged(new ProjectChangedArgs(shortcutKey, filesystemNode, currentUser));

                // Committing here makes the revision permanent; after this point a failure no
                // longer deletes it.
                UpdateRepoModifiedTime(session, repoId);
                session.GetCurrentTransaction().Commit();
                session.BeginTransaction();
                // From here, the catch block passes nulls to RevertCommitAndReturn so the
                // committed revision, manifest and files are kept.
                committed = true;
                
                await _IndexService.IndexModifiedNode(filesystemNode, currentUser);

                // Locks are released only when a previous revision existed; a failure here is
                // reported as UnlockFileFailed without the second error log.
                if (currentRev != null && toUnlock.Any() && !InternalUnlock(session, repoId, toUnlock, null, true))
                {
                    errorType = RpErrorTypes.UnlockFileFailed;
                    canFailToLog = false;
                    throw new Exception("Cannot unlock files");
                }

                // The transaction row is released before prototype generation so other writers are
                // not held up by it.
                var removedRepoTransaction = await TryReleaseRepoTransaction(session, repoId);
                if (!removedRepoTransaction)
                {
                    throw new Exception("Remove repotran failed in commit");
                }
                haveException = false;

                // Prototype generation runs after the transaction is released, and its result
                // replaces errorType.
                if (!PrototypeService.LocalTestingAndCloud)
                {
                    var retVal = await UploadVersionPrototype(rpVersion, newRev.Number, shortcutKey, errorType, currentUser);
                    errorType = retVal.Item2;
                }

                // OutDate tells the client the server had newer revisions than it started from;
                // for example client revision 5 against current 7 gives new revision 8 with
                // OutDate true.
                newManifest.OutDate = currentRev != null && currentRev.Number > clientRevision;

                Version version;
                // Reading the version can throw; the analytics event is then sent with a null
                // version rather than failing the commit.
                try
                {
                    version = newManifest.Version;
                }
                catch
                {
                    version = null;
                }

                await _AnalyticsService.UploadedRpPrototype(currentUser, shortcutKey, new UploadedRpPrototypePayload
                {
                    Source      = "desktop",
                    FileVersion = version
                });
                return JsonNet(newManifest);
            }
            catch (Exception error)
            {
                // Logs how long the commit ran before failing, measured from startTime.
                var time = DateTime.UtcNow;
                Log.Error("exception thrown, time is: " + (time - startTime).TotalMilliseconds);


                PrototypeUtil.LogVersionsErrorWithId(error, "", null, "", "", "", "VersionsController");

               

                var user                                                                        = currentUser == null ? "" : currentUser.Email;
                var additionalMessages                                                          = $"user: {user};";
                // Any failure without a specific type is reported as ValdeRoException.
                if (errorType == RpErrorTypes.None)
                    errorType                                                                   = RpErrorTypes.ValdeRoException;
                Guid? errorId                                                                   = null;
                // When the commit action or unlock step switched logging off, no error id is made
                // and the client gets a plain failure rather than an exception response.
                if (canFailToLog)
                {
                    errorId                                                                     = PrototypeUtil.LogVersionsErrorWithId(error, "VC.Commit", shortcutKey, clientRevision.ToString(), additionalMessages, "", "VersionsController");
                }
                   
                
                // The transaction row is released only when still held; a failed release replaces
                // the error id with its own.
                if (haveException)
                {
                    var removedRepoTransaction = await TryReleaseRepoTransaction(session, repoId);

                    if (!removedRepoTransaction)
                    {
                        
                        errorId                                                                 = PrototypeUtil.LogVersionsErrorWithId(new Exception("Remove repotran failed in commit"), "VC.Commit", shortcutKey, clientRevision.ToString(CultureInfo.InvariantCulture), additionalMessages, "", "VersionsController");
                    }
                }

                // Before the database commit the revision, manifest and uploaded keys are deleted;
                // after it, nulls keep everything and only the error goes back.
                return await VersionsController.RevertCommitAndReturn(session, errorType, committed ? null : newRev, committed ? null : newManifest, shortcutKey.Repository.S3TripletBasePath, committed ? null : uploadedKeys, errorId);
            }
        }
        
        /// <summary>
        /// What a commit action returns to DoCommit; a null ErrorType leaves DoCommit's own, and a
        /// null OverrideRpVersion keeps the client's RP version.
        /// </summary>
        private class CommitActionResult
        {
            public RpErrorTypes? ErrorType { get; set; }
            
            public bool SkipLog { get; set; }
            
            public List<string> UploadedKeys { get; set; }
            
            public Manifest NewManifest { get; set; }
            
            public int? OverrideRpVersion { get; set; }
        }

        private static bool IsSupportedMajorVersion(int newMajorVersion, out RpErrorTypes errorType, out string errorMessage)
        {
            errorType = RpErrorTypes.None;
            errorMessage = string.Empty;

            var minVersionSupported = AxConfig.Current.MinimalSupportedRpVersion;
            if (minVersionSupported == null)
            {
                return true;
            }

            var versionToCommit = new AxVersion(newMajorVersion, 0, 0, 0);
            if (versionToCommit >= minVersionSupported)
            {
                return true;
            }

            errorType = RpErrorTypes.ValdeRoError;
            errorMessage = "Please upgrade to RP 9 to continue publishing to Quaratia Cloud. Go to www.vendor.example/8-to-9 for more info.";
            return false;
        }
        
        /// <summary>
        /// Normal commit from the desktop client: validates licence and versions, decodes key
        /// infos, collects locks to release, and runs DoCommit with UpdateManifest as its action.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [MiddlewareFilter(typeof(RpVersionCheckPipeline))]
        [SubInstancePublisher]
        [LicenseAudit(isTeam: true)]
        [LicenseCheck]
        public async Task<ActionResult> Commit(string shortcut, ShortcutKey shortcutKey, string token, User currentUser,
                                               SsoResponse ssoResponse,
                                               string message, int clientRevision, int rpVersion, bool releaseLock, IEnumerable<string> serializedKeyInfos, HashSet<string> deletedKeys, bool alreadySavedFiles = false,
                                               int? newMajorVersion = null, string fileVersion = null, string changeset = null)
        {
            var accountErrorResult = CheckAccountLicense(currentUser, this.HttpContext.Request);
            if (accountErrorResult != null)
            {
                return accountErrorResult;
            }

            // Without a major version change the repository's own RpVersion must be supported;
            // with one, the target version is checked instead.
            if (!newMajorVersion.HasValue && !CanGenerateInRepo(shortcutKey.Repository, out var errorType, out var errorMessage))
                return JsonNet(null, success: false, errorType: errorType, message: errorMessage);

            if (newMajorVersion.HasValue && !IsSupportedMajorVersion(newMajorVersion.Value, out errorType, out errorMessage))
                return JsonNet(null, success: false, errorType: errorType, message: errorMessage);

            // A missing fileVersion is treated as 10.0.4, the same default Create uses.
            var currentVersion = fileVersion == null ? AxVersion.FILE_VERSION_10_0_4 : new AxVersion(fileVersion);
            if (!CanGenerateTeamFileVersion(currentVersion, out errorType, out errorMessage))
            {
                return JsonNet(null, success: false, errorType: errorType, message: errorMessage);
            }

            // Each key info comes HTML-encoded as JSON and is decoded before deserializing; a
            // malformed one throws outside any catch block here.
            var keyInfos = serializedKeyInfos.Select(s => JsonConvert.DeserializeObject<KeyInfo>(WebUtility.HtmlDecode(s))).ToList();

            var toUnlock = new List<Guid>();
            // Version files are skipped; other keys are mapped to package ids and keys yielding no
            // id are dropped.
            if (releaseLock)
            {
                toUnlock.AddRange(keyInfos.Where(key => !key.Key.EndsWith(".version")).Select(key => GetPackageIdFromKey(key.Key)).Where(pkgId => pkgId.HasValue).Select(pkgId => pkgId.Value).ToList());
            }

            var messageHtmlDecoded = WebUtility.UrlDecode(message);

            return await DoCommit(shortcutKey, currentUser, ssoResponse, messageHtmlDecoded, clientRevision, rpVersion, toUnlock, newMajorVersion, changeset,
                                  async (currentRev, nextRevision) =>
                                  {
                                      var commitActionResult = await UpdateManifest(shortcutKey, currentUser, keyInfos, deletedKeys, alreadySavedFiles, currentRev, nextRevision);
                                      return commitActionResult;
                                  });
        }

        /// <summary>
        /// Undoes a major version upgrade by committing a copy of the manifest from before it.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [SubInstancePublisher]
        [LicenseCheck]
        public async Task<ActionResult> Revert(string shortcut, ShortcutKey shortcutKey, User currentUser, SsoResponse ssoResponse, string message, int toRevision)
        {
            if (shortcutKey is null)
            {
                return Json(ResponseObject.Fail);
            }
            
            // Only team project types have revisions to revert.
            if (!shortcutKey.Type.Team())
            {
                return Json(ResponseObject.FailWithMessage("Only team projects support version revert."));
            }

            var session = _DbSessionManager.Current();

            // Both toRevision and the next one must exist, because the next one is the upgrade
            // commit being undone.
            var staleRevision = Revision.GetRevision(session, shortcutKey.Repository.Id, toRevision);
            var staleRevisionNext = Revision.GetRevision(session, shortcutKey.Repository.Id, toRevision + 1);

            if (staleRevision is null || staleRevisionNext is null)
            {
                return Json(ResponseObject.FailWithMessage("Provided revision version is not found."));
            }
            
            // The revision after the target must be an upgrade to major 10 or higher; for example
            // toRevision 12 is allowed only when revision 13 set NewMajorVersion 10 or more.
            if (!staleRevisionNext.NewMajorVersion.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("Revert to this version isn't allowed."));
            }

            if (staleRevisionNext.NewMajorVersion.Value < 10)
            {
                return Json(ResponseObject.FailWithMessage("Revert to this version isn't allowed."));
            }

            // Every lock of the repository is released after the revert, since its files change
            // under all holders.
            var toUnlock = RepoLock.GetAllLocksOfRepo(session, shortcutKey.Repository.Id)
                                      .Select(x => x.PackageId)
                                      .ToList();

            // A null RpVersion stands for RP 8, matching how DoCommit stores major 8.
            var currentVersion = shortcutKey.Repository.RpVersion == null
                                     ? new AxVersion(8, 0, 0, 0)
                                     : new AxVersion(shortcutKey.Repository.RpVersion);

            // A missing version file is only logged; the revert continues with the fallback
            // version below.
            var revertToRevisionVersion = await PrototypeService.GetVersionAtRevision(shortcutKey, toRevision);
            if (revertToRevisionVersion is null)
            {
                Log.Error($"Unable to get a version file when reverting {shortcut} to revision {toRevision}");
            }

            // When the target's major equals the current major the revert has already happened, so
            // it is refused.
            if (revertToRevisionVersion?.Major == currentVersion.Major)
            {
                return Json(ResponseObject.FailWithMessage($"Prototype has already been reverted to RP {revertToRevisionVersion.Major}."));
            }

            // Without a version file the new major is one below the current one; for example a
            // current 10 reverts to 9.
            var newMajorVersion = revertToRevisionVersion?.Major ?? currentVersion.Major - 1;
            var rpVersion = revertToRevisionVersion?.Revision ?? 3727; // last RP8 build number

            // A client revision of 9999 keeps OutDate false unless the repository has more
            // revisions than that.
            return await DoCommit(shortcutKey, currentUser, ssoResponse, message ?? $"Reverted to {toRevision}", 9999, rpVersion, toUnlock, newMajorVersion, changeset: null,
                                  (oldRevision, newRevision) =>
                                  {
                                      var commitActionResult = RevertManifest(shortcutKey, toRevision, newRevision.Number);
                                      return commitActionResult;
                                  });
        }

        /// <summary>
        /// Turns a file key into its package id: a ".rppkg" key is named by the id itself, other
        /// keys use the second-to-last path segment, for example "a/&lt;id&gt;/page.xml" gives
        /// &lt;id&gt;; a key without a slash gives null, and a segment that is not a Guid throws.
        /// </summary>
        private static Guid? GetPackageIdFromKey(string keyInfoKey)
        {
            if (keyInfoKey.EndsWith(".rppkg"))
            {
                return new Guid(Path.GetFileNameWithoutExtension(keyInfoKey));
            }

            var arr = keyInfoKey.Split('/');
            if (arr.Length >= 2)
            {
                return new Guid(arr[^2]);
            }

            return null;
        }

        /// <summary>
        /// Each argument is optional, so callers pass only what must be deleted: the revision row,
        /// the manifest object, and the data objects written for the failed commit.
        /// </summary>
        private static async Task<ActionResult> RevertCommitAndReturn(ISession session, RpErrorTypes errorType, Revision newRev = null, Manifest newMan = null, string manifestBasePath = null, List<string> uploadedKeys = null, Guid? errorId = null)
        {
            try
            {
                // Deleting the revision is committed at once so it disappears even if the storage
                // cleanup below fails.
                if (newRev != null)
                {
                    session.Delete(newRev);
                    session.GetCurrentTransaction().Commit();
                    session.BeginTransaction();
                }


                // The manifest object lives at base path/revision in the manifest bucket, the same
                // key SaveManifest writes.
                if (newMan != null)
                {
                    await Utility.RetryAction(() => AxStorage.DeleteFileAsync(AxConfig.Current.VersionsManifestBucket,
                                                                              $"{manifestBasePath}/{newMan.Revision}"), RETRY_TIMES, TIMEOUT_MS);
                }

                // Data deletions retry five times with a 5 ms timeout.
                if (uploadedKeys is {Count: > 0 })
                {

                    foreach (var key in uploadedKeys)
                    {
                        await Utility.RetryAction(() => AxStorage.DeleteFileAsync(AxConfig.Current.VersionsDataBucket, key), 5, 5);
                    }
                }
            }
            catch (Exception error)
            {
                // Cleanup errors are logged and swallowed so the client still gets the commit
                // failure.
                Log.Error(error);
            }

            // With a logged error id the response is an exception response carrying that id;
            // otherwise a plain failure with the error type.
            return errorId.HasValue ? ExceptionJsonNet("Commit failed", errorId.Value, null, errorType) : JsonNet(null, success: false, errorType: errorType);
        }


        /// <summary>
        /// Receives file uploads before a commit and stores them either in the pre-upload bucket or
        /// straight into a revision's data path.
        /// </summary>
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [SubInstancePublisher]
        [LicenseAudit(isTeam: true)]
        [LicenseCheck]
        public async Task<ActionResult> PreUpload(string token, string shortcut, ShortcutKey shortcutKey, User currentUser, int uploadToRevision = -1)
        {
            try
            {
                if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                    return JsonNet(false, success: false, errorType: errorType, deletedOn: deletedOn);

                var s3Path = shortcutKey.Repository.S3TripletBasePath;

                // The database session is released before reading the form and uploading, which
                // need no database work.
                _DbSessionManager.Cleanup();

                var form  = await HttpContext.Request.ReadFormAsync();
                var files = form.Files;

                var toUpload = new List<(Stream stream, string s3Key, string dataKey)>();
                // Every file is copied into memory first, so all streams are complete before any
                // upload starts.
                for (var i = 0; i < files.Count(); i++)
                {
                    // Form names pair each file with its key: files numbered from _0 when
                    // "s3Key_0" exists, otherwise the first file uses bare "s3Key" and later ones
                    // "s3Key_1", "s3Key_2", and so on.
                    var suffix = (i > 0 || form.ContainsKey($"s3Key_0")) ? $"_{i}" : "";
                    var s3Key  = form["s3Key" + suffix].First();
                    var dataKey  = form["dataKey" + suffix].FirstOrDefault();
                    var stream = new MemoryStream();
                    await files[i].CopyToAsync(stream);
                    await stream.FlushAsync();

                    toUpload.Add((stream, s3Key, dataKey));
                }

                // On-premises uploads run one at a time; in the cloud all run in parallel.
                if (AxConfig.ON_PREM)
                {
                    foreach (var (stream, s3Key, dataKey) in toUpload)
                    {
                        await PreUploadHelper(stream, s3Key, dataKey, uploadToRevision, s3Path);
                    }
                }
                else
                {
                    var tasks = toUpload.Select(x => PreUploadHelper(x.stream, x.s3Key, x.dataKey, uploadToRevision, s3Path));
                    await Task.WhenAll(tasks);
                }

                return JsonNet(true);
            }
            catch (Exception error)
            {
                return ExceptionJsonNet(error.Message, PrototypeUtil.LogVersionsErrorWithId(error, "vs.preupload", shortcutKey, "", "", "", "VersionsController"), false);
            }
        }
        
        /// <summary>
        /// Chooses where one pre-uploaded stream goes and uploads it with three retries 500 ms
        /// apart.
        /// </summary>
        public async Task PreUploadHelper(Stream stream, string s3Key, string dataKey, int uploadToRevision, string s3Path)
        {
            var s3Loc = "";

            // zero is a valid preupload
            if (uploadToRevision >= 1)
            {
                s3Loc = s3Path + "/" + uploadToRevision + "/" + (!string.IsNullOrEmpty(dataKey) ? dataKey : s3Key);
            }

            // Below revision 1 the file goes to the pre-upload bucket under its own key; from
            // revision 1 it goes to the data bucket at base path/revision/key, preferring dataKey,
            // for example "base/8/pages/a.xml".
            var bucket = uploadToRevision < 1 ? AxConfig.Current.VersionsPreUploadBucket : AxConfig.Current.VersionsDataBucket;
            var uploadKey = uploadToRevision < 1 ? s3Key : s3Loc;

            await Utility.RetryAction(() => AxStorage.UploadStreamToFileAsync(stream, bucket, uploadKey), 3, 500);
        }


        /// <summary>
        /// Regenerates the viewable prototype for a committed revision; the error type passed in is
        /// always replaced in the result.
        /// </summary>
        private async Task<(bool, RpErrorTypes)> UploadVersionPrototype(int rpVersion, int revNum, ShortcutKey shortcutKey, RpErrorTypes errmsg, User user)
        {
            if (shortcutKey.DeletedOn != null)
            {
                errmsg = RpErrorTypes.ShortcutDeleted;
                return (false, errmsg);
            }

            var session = this._DbSessionManager.Current();
            var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

            if (node == null)
            {
                errmsg = RpErrorTypes.EntryForShortcutNotFound;
                return (false, errmsg);
            }

            // Marks the shortcut modified by this user before generation.
            shortcutKey.EnsureModified(user);

            await this._PrototypeUtil.GenerateVersionsPrototype(shortcutKey, rpVersion, revNum, session, false);

            errmsg = RpErrorTypes.None;
            return (true, errmsg);
        }

        /// <summary>
        /// Returns the shortcut name; an invalid shortcut returns false with the error type.
        /// </summary>
        [AllowReadOnlyMode]
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public ActionResult GetTeamProjectName(string shortcut, ShortcutKey shortcutKey, string token)
        {
            if (IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                return JsonNet(shortcutKey.Name);
            
            return JsonNet(false, success: false, errorType: errorType, deletedOn: deletedOn);
        }

        /// <summary>
        /// Same as GetTeamProjectName but pairs the name with the file type, and an invalid
        /// shortcut returns null.
        /// </summary>
        [AllowReadOnlyMode]
        [HttpPost]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public ActionResult GetTeamProjectNameAndType(string shortcut, ShortcutKey shortcutKey, string token)
        {
            if (IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                return JsonNet(new AxPair<string, FileType>(shortcutKey.Name, shortcutKey.Type));

            return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);
        }

        /// <summary>
        /// Copies each pre-uploaded object into the revision's data folder and returns the
        /// resulting paths, for example "base/8/pages/a.xml" for key "pages/a.xml" in revision 8.
        /// </summary>
        private static async Task<IEnumerable<string>> SaveFilesFromPreupload(List<KeyInfo> keyInfos, string s3TripBasePath, Revision newRev, List<string> uploadedKeys)
        {
            string s3BasePath = s3TripBasePath + "/" + newRev.Number;

            if (AxConfig.ON_PREM)
            {
                foreach (var info in keyInfos)
                {
                    await SaveFile(info, s3BasePath);
                }
            }
            else
            {
                var tasks = keyInfos.Select(info => SaveFile(info, s3BasePath));
                await Task.WhenAll(tasks);
            }
            
            // The returned paths are what RevertCommitAndReturn deletes if the commit fails later.
            return keyInfos.Select(x => s3BasePath + "/" + x.Key);
        }

        /// <summary>
        /// Builds the next manifest from the previous one; returns a null manifest when a sent file
        /// is older than the server's copy.
        /// </summary>
        private static (Manifest, List<string>) TryGetNewManifest(Repository repo, User user, IEnumerable<KeyInfo> keyInfos, int newRev, HashSet<string> deletedFile, Manifest prevManifest, List<string> uploadedKeys)
        {
            // The previous manifest's dictionary is reused and modified in place, not copied.
            var newKeyInfos = prevManifest == null ? new Dictionary<string, KeyInfo>() : prevManifest.KeyInfos;
            foreach (var info in keyInfos)
            {
                var prevInfo = prevManifest?.GetKeyInfo(info.Key);

                // For example, when the server has key X at revision 7 and the client sends X
                // based on 5, the client missed a newer change and the commit is refused.
                if (prevInfo != null && prevInfo.Revision > info.Revision)
                    return (null, uploadedKeys);

                // Every sent file is stamped with the new revision, which is also the folder its
                // data is stored in.
                info.Revision = newRev;
                newKeyInfos[info.Key] = info;
            }

            // Deletions apply after additions, so a key both sent and deleted ends up absent.
            if (deletedFile is { Count: > 0 })
            {
                foreach (var file in deletedFile)
                {
                    newKeyInfos.Remove(file);
                }
            }

            var man = new Manifest
            {
                RepositoryId = repo.Id,
                Revision = newRev,
                KeyInfos = newKeyInfos,
                CommitAuthor = user.DisplayEmail,
                CommitAuthorId = user.Id
            };


            return (man, uploadedKeys);
        }

        /// <summary>
        /// Manifests are stored as JSON at base path/revision in the manifest bucket.
        /// </summary>
        private static async Task SaveManifest(string s3Path, Manifest manifest)
        {
            var manifestKey = s3Path + "/" + manifest.Revision;

            var manifestStr = JsonConvert.SerializeObject(manifest);

            await Utility.RetryAction(() => AxStorage.UploadStringToFileAsync(manifestStr, AxConfig.Current.VersionsManifestBucket, manifestKey), RETRY_TIMES, TIMEOUT_MS);
        }

        /// <summary>
        /// Server-side copy of a manifest from one revision key to another within the manifest
        /// bucket, with three retries 500 ms apart.
        /// </summary>
        private static async Task CopyManifest(string s3Path, int oldRevision, int newRevision)
        {
            await Utility.RetryAction(() => AxStorage.CopyObjectAsync(
                                          AxConfig.Current.VersionsManifestBucket, $"{s3Path}/{oldRevision}",
                                          AxConfig.Current.VersionsManifestBucket, $"{s3Path}/{newRevision}"), 3, 500);
        }
        
        /// <summary>
        /// Copies one pre-uploaded object, found by its PreUploadKey, to base path/key in the data
        /// bucket.
        /// </summary>
        internal static Task SaveFile(KeyInfo info, string s3BasePath)
        {
            return AxStorage.CopyObjectAsync(AxConfig.Current.VersionsPreUploadBucket, info.PreUploadKey, AxConfig.Current.VersionsDataBucket, s3BasePath + "/" + info.Key);
        }

        /// <summary>
        /// Appends one entry to the compact archive: two header values, 0 and the data length, then
        /// the data. The entry's recorded offset is where its header starts.
        /// </summary>
        internal static async Task<long> ProcessEntry(FileStream file, List<(string key, long offset, long length)> archiveItems, long currentOffset, string itemKey, MemoryStream data)
        {
            var length = data.Length;
            archiveItems.Add((itemKey, currentOffset, length));
            // The offset moves past the data and the 8 header bytes; for example a first entry of
            // 100 bytes is recorded at 0 and the next starts at 108.
            currentOffset += length;
            currentOffset += 8L;
            await CompactArchiveWriter.WriteUInt(file, 0u);
            await CompactArchiveWriter.WriteUInt(file, (uint)length);
            await data.CopyToAsync(file);
            return currentOffset;
        }

        /// <summary>
        /// Serves a data object when the token matches one signed for its path, with caching until
        /// the next day boundary.
        /// </summary>
        [AllowReadOnlyMode]
        [AllowHttpOverride]
        public async Task<ActionResult> GetPackageFromKey(string path, string token)
        {
            this._DbSessionManager.Cleanup();
            // A token signed with the other flag values is accepted only within two minutes after
            // the time CommonUtils.GetUtcDay returns.
            if (token != PrototypeUtil.GenerateToken(path))
            {
                if (DateTime.UtcNow.Subtract(CommonUtils.GetUtcDay()).TotalMinutes > 2 || token != PrototypeUtil.GenerateToken(path, true, false))
                {
                    return View("Show_NotFound");
                }
            }

            // Max age lasts until one day after GetUtcDay, so cached responses end when the tokens
            // for the path change.
            var maxAge = CommonUtils.GetUtcDay().AddDays(1).Subtract(DateTime.UtcNow);
            try
            {
                var ret = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.VersionsDataBucket, path);
                this.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
                                                               {
                                                                   Public = true,
                                                                   MaxAge = maxAge
                                                               };
                return this.File(ret.Stream, ret.ContentType);
            }
            catch
            {
                // Both a bad token and a failed download give the same not-found view.
                return View("Show_NotFound");
            }
        }

        /// <summary>
        /// Loads a manifest from storage: -1 means the latest revision, 0 gives an empty manifest
        /// without touching storage, and getUrl attaches download URLs.
        /// </summary>
        public async Task<Manifest> InternalGetManifest(HttpContext context, Repository repo, int revision,
                                                        ISession session = null, bool getUrl = false, int rprevision = -1, bool dropSession = false)
        {
            try
            {
                // The session is used only to find the latest revision; a null one falls back to
                // the current session.
                if (revision == -1)
                {
                    var max = Revision.GetMaxRevision(session ?? _DbSessionManager.Current(), repo.Id);
                    revision = max == null ? 0 : max.Number;
                }

                // Revision 0 has no stored manifest, so an empty one is built with the repository
                // id.
                if (revision == 0)
                    return new Manifest
                           {
                               RepositoryId = repo.Id,
                               Revision = 0,
                               KeyInfos = new Dictionary<string, KeyInfo>()
                           };

                var repoBasPath = repo.S3TripletBasePath + "/";

                // Optionally releases the database session before the storage reads, which need
                // none.
                if (dropSession)
                {
                    this._DbSessionManager.Cleanup();
                }

                var manifestKey = repoBasPath + revision;

                var retVal = await PrototypeService.GetVersionsManifestAtPath(manifestKey, RETRY_TIMES, TIMEOUT_MS);

                // URLs are attached only for files whose revision differs from the comparison
                // manifest, so a client at that revision downloads just the changes.
                if (getUrl)
                {
                    Manifest rpManifest;
                    if (rprevision > 0)
                    {
                        var rpManifestPath = repoBasPath + rprevision;
                        rpManifest             = await PrototypeService.GetVersionsManifestAtPath(rpManifestPath, RETRY_TIMES, TIMEOUT_MS);
                    }
                    else
                    {
                        rpManifest = null;
                    }

                    // For example, with the comparison manifest at revision 5 a file last written
                    // in 5 gets no URL, while one written in 7 gets one; with no comparison
                    // manifest every file gets one.
                    foreach (var keylocal in
                             retVal.KeyInfos.Values.Where(k =>
                                                          {
                                                              var rk = rpManifest?.GetKeyInfo(k.Key);
                                                              if (rk == null || rk.Revision != k.Revision)
                                                              {
                                                                  return true;
                                                              }

                                                              return false;
                                                          }))
                    {
                        var key     = keylocal;
                        var fileUrl = repoBasPath + key.Revision + "/" + key.Key;
                        // The URL points at the file's own revision folder, either presigned for
                        // 3600 seconds inline or through GetPackageFromKey on the CDN with a
                        // signed token.
                        key.Url = LocalTestingAndCloud ? AxStorage.GetFileUrl(AxConfig.Current.VersionsDataBucket, repoBasPath + key.Revision + "/" + key.Key, 3600, ContentDisposition.Inline) : this.HttpContext.ToVersionsCdnUrl("/versions/GetPackageFromKey/" + fileUrl + "?token=" + PrototypeUtil.GenerateToken(fileUrl, false, false));
                    }
                }

                return retVal;
            }
            catch (Exception error)
            {
                PrototypeUtil.LogVersionsErrorWithId(error, "VC.InternalGetManifest", null, revision.ToString(CultureInfo.InvariantCulture), "", "", "VersionsController");
                throw;
            }
        }

        /// <summary>
        /// Packs every file of one package at a revision into a compact archive built in a
        /// temporary file.
        /// </summary>
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetPackageAtRevision(string shortcut, ShortcutKey shortcutKey, string token, int revision, Guid packageId)
        {
            if (!IsVersionShortcutValid(shortcutKey, out RpErrorTypes errorType, out DateTime? deletedOn))
                return JsonNet(null, success: false, errorType: errorType, deletedOn: deletedOn);
            
            var repo     = shortcutKey.Repository;
            var manifest = await this.InternalGetManifest(this.HttpContext, shortcutKey.Repository, revision);

            var entries = new List<(int revision, string key)>();
            // Package keys start with the package id in "N" form, so a prefix match finds all of
            // the package's files.
            var lookingFor = packageId.ToString("N");
            foreach (var keylocal in manifest.KeyInfos.Values)
            {
                var key = keylocal.Key;
                if (key.StartsWith(lookingFor))
                {
                    entries.Add((keylocal.Revision, key));
                }
            }

            var basePath = repo.S3TripletBasePath ?? "";

            // On-premises uses the configured generator output folder; the cloud uses a folder
            // under the system temp path.
            var tempZipOutputDir = AxConfig.ON_PREM ? AxConfig.Current.GeneratorTempOutput : Path.Combine(Path.GetTempPath(), "generator-output");

            if (!Directory.Exists(tempZipOutputDir))
            {
                Directory.CreateDirectory(tempZipOutputDir);
            }

            // A new random file name keeps concurrent requests from writing to the same temporary
            // file.
            var zipName = Path.Combine(tempZipOutputDir, Guid.NewGuid().ToString("N"));

            var file = System.IO.File.Create(zipName);

            var archiveItems = new List<(string key, long offset, long length)>();
            var currentOffset = 0L;
            
            // Serializes writes to the shared file so each entry's offset and its bytes in the
            // file agree.
            var fileSemaphore = new SemaphoreSlim(1, 1);

            // Allows at most five downloads at once in the cloud path.
            var taskSemaphore = new SemaphoreSlim(5, 5);
            var tasks = new List<Task>();
            // Add data
            foreach( (var itemRevision, string itemKey) in entries )
            {
                var downloadKey = $"{basePath}/{itemRevision}/{itemKey}";
                
                if (AxConfig.ON_PREM)
                {
                    var (data, _) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.VersionsDataBucket, downloadKey);
                    currentOffset = await ProcessEntry(file, archiveItems, currentOffset, itemKey, data);
                }
                else
                {
                    // Each download is retried with RETRY_TIMES tries; entries land in the archive
                    // in the order their downloads finish, not manifest order.
                    tasks.Add(Utility.RetryAction(async () =>
                    {
                        await taskSemaphore.WaitAsync();
                    
                        try
                        {
                            var (data, _) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.VersionsDataBucket, downloadKey);
                            // The lock is taken only after the download finishes, so slow
                            // downloads do not hold up writing.
                            await fileSemaphore.WaitAsync();
                            try
                            {
                                currentOffset = await ProcessEntry(file, archiveItems, currentOffset, itemKey, data);
                            }
                            finally
                            {
                                fileSemaphore.Release();
                            }
                        }
                        finally
                        {
                            taskSemaphore.Release();
                        }
                    }, RETRY_TIMES, TIMEOUT_MS));
                }
            }

            await Task.WhenAll(tasks);
            
            // The result is given the open file and the entry list, from which the archive
            // response is produced.
            return new CompactArchiveResult(archiveItems, file);
        }

        /// <summary>
        /// Deletes locks and commits at once; any failure rolls back the session and returns false
        /// instead of throwing.
        /// </summary>
        private bool InternalUnlock(ISession session, Guid repoId, IEnumerable<Guid> pkgIds, IEnumerable<Guid> dBids, bool force)
        {
            try
            {
                // With force, all locks on the packages go regardless of holder; otherwise the
                // user lock query is used with the package ids and dBids.
                var locksToRemove = force ?
                    RepoLock.GetLocks(session, repoId, pkgIds) :
                    RepoLock.GetUserLocks(session, repoId, pkgIds, dBids);

                foreach (var fileLock in locksToRemove)
                {
                    session.Delete(fileLock);
                }

                // The status time is bumped so polling clients learn that locks changed.
                UpdateRepoModifiedTime(session, repoId);
                session.GetCurrentTransaction().Commit();
                session.BeginTransaction();

                return true;
            }
            catch (Exception)
            {
                _DbSessionManager.Rollback();
                return false;
            }
        }

        /// <summary>
        /// Bumps StatusChangedOn, the value GetRepoStatusSince compares with the client's
        /// lastChecked; the caller must commit the session.
        /// </summary>
        private static DateTime UpdateRepoModifiedTime(ISession session, Guid repoId)
        {
            var repo = Repository.GetById(repoId, session);
            repo.StatusChangedOn = DateTime.UtcNow;
            session.Update(repo);

            return repo.StatusChangedOn;
        }

        /// <summary>
        /// True when any transaction row exists for the repository, whoever holds it.
        /// </summary>
        private static bool HasRepoTran(ISession session, Guid repoId)
        {
            var count = session.QueryOver<RepoTransaction>().Where(rt => rt.RepositoryId == repoId).RowCount();
            return count > 0;
        }

        /// <summary>
        /// Uses the first row's creation time and the database server's clock, so an app server
        /// with a different clock cannot expire a row early.
        /// </summary>
        private static bool IsRepoTranExpired(ISession session, Guid repoId)
        {
            var creationDateList = session.QueryOver<RepoTransaction>().Where(rt => rt.RepositoryId == repoId).Select(rt => rt.CreatedOn).List<DateTime>();

            if (creationDateList == null || creationDateList.Count() == 0)
                //There's no repo transaction hence, there isn't an expired one neither.
                return false;

            // The database's own timestamp is read because CreatedOn was set on the database side
            // as well.
            var serverTime = session.CreateSQLQuery("SELECT current_timestamp;").UniqueResult();

            var time = creationDateList.First();

            //The seconds here hardcoded as 60 correspond to 1 minute as an expiration period.
            time = time.Add(new TimeSpan(hours: 0, minutes: 0, seconds: 60));

            var rightNow = serverTime;

            if (time.CompareTo(rightNow) < 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Takes the repository's single transaction row, retrying on contention and clearing a row
        /// older than the expiry period; success commits the insert so other requests see it at
        /// once.
        /// </summary>
        private static async Task<(bool, RpErrorTypes)> TryTakeRepoTransaction(ISession session, Guid repoId, int rev)
        {
            // The insert adds a row only when the repository exists and has no transaction row
            // yet, so at most one request holds it and zero affected rows means someone else does.
            var cmd = session.CreateSQLQuery(@"INSERT INTO valdero_RepoTransaction(RepositoryId, RevisionNumber, id) SELECT rp.id, :rev, :newId FROM valdero_Repository AS rp LEFT JOIN valdero_RepoTransaction AS rt ON rt.RepositoryId = rp.id WHERE rp.id = :repoId AND rt.RepositoryId IS NULL;")
                            .SetParameter("rev", rev)
                            .SetParameter("newId", Guid.NewGuid())
                            .SetParameter("repoId", repoId);

            // Up to RETRY_TIMES inserts with TIMEOUT_MS pauses; for example five failed tries take
            // about two seconds before the expiry check.
            var triedTimes = RETRY_TIMES;
            var rowChanged = 0;
            while (triedTimes > 0)
            {
                try
                {
                    rowChanged = cmd.ExecuteUpdate();
                }
                catch (SqlException e)
                {
                    // Deal with deadlock: [Microsoft][SQL Server Native Client 11.0][SQL Server]Transaction (Process ID 53) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction
                    // https://msdn.microsoft.com/en-us/library/aa337376(v=msdn.10).aspx
                    if (e.Number == 1205)
                    {
                        PrototypeUtil.LogVersionsErrorWithId(e, "TryTakeRepoTransaction", null, "", "deadlock when take repotran", "", "VersionsController");
                        rowChanged = 0;
                    }
                    else
                    {
                        throw;
                    }
                }
                // Any inserted row means the transaction is taken; a SQL Server deadlock, error
                // 1205, counts as a failed try rather than an error.
                if (rowChanged != 0)
                {
                    break;
                }

                // After the last try an expired row is deleted and the count restarts, giving five
                // more tries; if it is not expired, or the delete fails, the loop ends with
                // failure.
                if (--triedTimes <= 0)
                {
                    if (IsRepoTranExpired(session, repoId))
                    {
                        var result = await TryReleaseRepoTransaction(session, repoId);
                        if (result)
                        {
                            //We haven't exceeded the maximum amount of retries since we're removing the expired transaction and retrying to lock it again.
                            triedTimes = RETRY_TIMES;
                        }
                    }
                }
                else
                {
                    await Task.Delay(TIMEOUT_MS);
                }
            }

            // Zero rows after all tries is reported as RepoTranTaken.
            if (rowChanged == 0)
            {
                return (false, RpErrorTypes.RepoTranTaken);
            }

            // Committed at once so other requests see the row and are kept out.
            session.GetCurrentTransaction().Commit();
            session.BeginTransaction();

            return (true, RpErrorTypes.None);
        }

        /// <summary>
        /// Deletes the repository's transaction row with up to RETRY_TIMES tries on deadlocks and
        /// commits; it returns true even when no row was deleted and false only when an exception
        /// escapes.
        /// </summary>
        private static async Task<bool> TryReleaseRepoTransaction(ISession session, Guid repoId)
        {
            try
            {
                // Deletes by repository, not by holder, so any request can release the row, which
                // is how expired rows are cleared.
                var cmd = session.CreateQuery($"DELETE FROM RepoTransaction WHERE RepositoryId = :repoId").SetParameter("repoId", repoId);

                var triedTimes = RETRY_TIMES;
                int deleted = 0;
                while (triedTimes > 0)
                {
                    try
                    {
                        deleted = cmd.ExecuteUpdate();
                        break;
                    }
                    catch (SqlException e)
                    {
                        // Deal with deadlock: [Microsoft][SQL Server Native Client 11.0][SQL Server]Transaction (Process ID 53) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction
                        // https://msdn.microsoft.com/en-us/library/aa337376(v=msdn.10).aspx
                        if (e.Number == 1205)
                        {
                            PrototypeUtil.LogVersionsErrorWithId(e, "TryReleaseRepoTransaction", null, "", "deadlock when release repotran", "", "VersionsController");
                        }
                        else
                        {
                            throw;
                        }
                    }
                    if (--triedTimes <= 0)
                    {
                        await Task.Delay(TIMEOUT_MS);
                    }
                }
                
                session.GetCurrentTransaction().Commit();
                session.BeginTransaction();
                
                // Zero deleted rows is logged as an error but still counts as released.
                if (deleted == 0)
                {
                    Log.Error($"VC.TryReleaseRepoTransaction delete query returned 0, repoId: {repoId} didn't exist??  This shouldn't happen. Please let Sam Know!!!");
                }
                
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e);
                return false;
            }
        }

        #region Download Entire Prototype

        /// <summary>
        /// Downloads an entire revision of proto and sends it to the user as a zip file.
        /// </summary>
        /// <param name="shortcut">Name of the shortcut being used - need for type</param>
        /// <param name="shortcutKey">Shortcutkey being used to access the proto</param>
        /// <param name="revNumber">Optional revision number, if it even exists. If not the latest (if the user has the ability) will be returned</param>
        /// <returns>a downloadable rp file.</returns>
        [HttpGet]
        [PrototypeLoad]
        [Authentication.Authentication(AuthenticationRole.FilesystemViewer)]
        [IsPhysicalFileDownload]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> DownloadRevision(string shortcut, ShortcutKey shortcutKey, int? revNumber = null)
        {
            var session = this._DbSessionManager.Current();

            // Unlike the other endpoints this check does not look at DeletedOn, so a deleted
            // shortcut can still be downloaded.
            if (shortcutKey == null || shortcutKey.Repository == null)
            {
                return Content("Invalid shortcut id");
            }

            // The latest revision is looked up only when no revision number was given.
            var maxRevision = revNumber.HasValue ? null : Revision.GetMaxRevision(session, shortcutKey.Repository.Id);
            if (!revNumber.HasValue && maxRevision == null)
            {
                return Content("No revisions found");
            }

            var revNumToUse = revNumber ?? maxRevision.Number;


            var filePath = await DownloadAndZipRevisionProto(revNumToUse, shortcutKey.Repository);
            // Team libraries download as .rplib, other team projects as .rp; the file name adds
            // the revision, for example "Name-Rev12.rp".
            var extension = shortcutKey.Type == FileType.TeamLib ? "rplib" : "rp";

            return this.PhysicalFile(filePath, "application/octet-stream", $"{shortcutKey.Name ?? shortcut}-Rev{revNumToUse}.{extension}");
        }

        /// <summary>
        /// Takes an entire prototype and downloads it zips it to a file.
        /// </summary>
        /// <param name="revisionNumber">the revision number.</param>
        /// <param name="repo">Repo to download</param>
        /// <returns>the zipfile path that it downloaded from S3 to.</returns>
        public static async Task<string> DownloadAndZipRevisionProto(int revisionNumber, Repository repo)
        {
   
            var tempZipOutputDir = AxConfig.ON_PREM ? AxConfig.Current.GeneratorTempOutput : Path.Combine(Path.GetTempPath(), "generator-output");
            // Each download gets its own folder, deleted after the archive is built.
            var versionProtoDir = Path.Combine(tempZipOutputDir, "repodownload", Guid.NewGuid().ToString());
            var zipDirectory = Path.Combine(tempZipOutputDir, "repozips");

            var repoBasePath = repo.S3TripletBasePath + "/";
            var basePath = repoBasePath + revisionNumber;

            // Reads the manifest with three retries 500 ms apart.
            var manifest = await PrototypeService.GetVersionsManifestAtPath(basePath, 3, 500);

            // The version is the version file's name without its extension; for example
            // "9.0.0.3700.version" gives 9.0.0.3700.
            string versionString = manifest.KeyInfos.Keys.
                                            FirstOrDefault(k => k.EndsWith(".version"))?.
                                            Replace(".version", "");


            // Without a version file the repository's RpVersion is used, and without that RP 8.
            Version version;
            if (!string.IsNullOrEmpty(versionString))
            {
                version = new Version(versionString);
            }
            else if (repo.RpVersion != null)
            {
                version = new Version(repo.RpVersion);
            }
            else
            {
                version = new Version(8, 0, 0, 0);
            }
            var is9File                                    = version.Major >= 9;

            // Keeps at most five downloads in flight: once five are running it waits for one to
            // finish, removes it, and awaits it so its exception surfaces.
            var activeTasks = new List<Task>();
            foreach (var key in manifest.KeyInfos.Values)
            {
                if (activeTasks.Count == 5)
                {
                    var task = await Task.WhenAny(activeTasks);
                    activeTasks.Remove(task);
                    await task;
                }

                activeTasks.Add(DownloadKeyInfo(key, versionProtoDir, repoBasePath, is9File));
            }


            await Task.WhenAll(activeTasks);

            if (!Directory.Exists(zipDirectory))
            {
                Directory.CreateDirectory(zipDirectory);
            }
            else
            {
                // we want to clean up the temp folders so they don't get built up
                var fileList = Directory.GetFiles(zipDirectory);
                // Leftover archives more than 30 minutes old, judged by the ticks in their names,
                // are deleted.
                var cutOfTime = DateTime.UtcNow.AddMinutes(-30).Ticks;
                foreach (var file in fileList)
                {
                    var name = Path.GetFileName(file);
                    // Only names ending in digits and "rp" match; the last three characters are
                    // cut off before the ticks are parsed, for example "1234.rp" gives 1234.
                    var match = Regex.Match(name, "[0-9]*.rp$");
                    if (match.Success)
                    {
                        var ticks = long.Parse(match.Value.Substring(0, match.Value.Length - 3));
                        if (ticks < cutOfTime)
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }
            }

            // Naming the archive by the current ticks is what lets the cleanup above judge its
            // age.
            var zipFilePath = Path.Combine(zipDirectory, DateTime.UtcNow.Ticks + ".rp");
            // RP files before major 9 are a standard zip of the folder; from 9 on the compact
            // archive format carries the major and minor version in its header.
            if (version.Major < 9)
            {
                var zipper = new FastZip();
                zipper.CreateZip(zipFilePath, versionProtoDir, true, string.Empty);
            }
            else
            {
                await using var stream = System.IO.File.Create(zipFilePath);
                var di = new DirectoryInfo(versionProtoDir);
                await CompactArchiveWriter.Write(di, stream, (
                                                                 (byte) version.Major, (byte) version.Minor
                                                             ));
            }

            // The extracted folder is removed; the archive itself stays until a later request's
            // cleanup deletes it.
            Directory.Delete(versionProtoDir, true);

            return zipFilePath;
        }

        /// <summary>
        /// Downloade a KeyInfo from S3 and writes it to a file, supporting unzipping it.
        /// </summary>
        /// <param name="repoBasPath">Shortcut key's repository s3 path</param>
        /// <param name="versionProtoDir">temporary prototype output dir on disk.</param>
        /// <param name="keylocal">the keyinfo to download</param>
        /// <returns>A task</returns>
        public static async Task DownloadKeyInfo(KeyInfo keylocal, string versionProtoDir, string repoBasPath, bool is9File)
        {
            // The key is resolved against the download folder, and a key that leads outside it,
            // such as "../x", throws before anything is written.
            var baseDir = Path.GetFullPath(versionProtoDir);
            var filePath = Path.GetFullPath(Path.Combine(baseDir, keylocal.Key));
            if (!filePath.StartsWith(Path.TrimEndingDirectorySeparator(baseDir) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Manifest key resolves outside the download folder: " + keylocal.Key);
            }
            var fileInfo = new FileInfo(filePath);
            if (fileInfo.DirectoryName != null)
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }

            // Each key is read from the folder of the revision that last wrote it.
            var dataLocal = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.VersionsDataBucket, repoBasPath + keylocal.Revision + "/" + keylocal.Key);
            await using var data = dataLocal.Stream;
            await using var fileDataStream = fileInfo.Create();
            if (is9File)
            {
                // 9.0.0.0+ prototypes are not zipped
                await data.CopyToAsync(fileDataStream);
            }
            else
            {
                // Files before RP 9 are stored gzip-compressed and are inflated while writing.
                await using var inflateStream = new GZipStream(data, CompressionMode.Decompress);
                await inflateStream.CopyToAsync(fileDataStream);
            }
        }

        /// <summary>
        /// Removes the AXCHECKIN wrapper tags in any letter case; null or empty messages are
        /// returned as they are.
        /// </summary>
        private static string UnwrapTeamProjectCheckin(string message)
        {
            if (string.IsNullOrEmpty(message))
                return message;

            message = message.Replace("<AXCHECKIN>", String.Empty, StringComparison.OrdinalIgnoreCase);
            message = message.Replace("</AXCHECKIN>", String.Empty, StringComparison.OrdinalIgnoreCase);

            return message;
        }
        #endregion

        #region Account Check
        /// <summary>
        /// Returns null when the user may publish, or a LicenseAuditFailed response; only RP
        /// Enterprise users on a sub-instance who are neither whitelisted nor in a trial are
        /// checked further.
        /// </summary>
        private ActionResult CheckAccountLicense(User user, HttpRequest request, bool allowAddToWhitelist = false)
        {
            if (user.IsRpEnterprise)
            {
                var subInstance = HostUrlFunctions.GetSubInstanceObject(this.HttpContext);
                // The check applies only when the current host resolves to a sub-instance of type
                // SubInstance.
                if (subInstance is { Type: SubInstance.SubInstanceType.SubInstance } 
                    && !user.IsWhitelisted
                    && !user.IsTrialActive(subInstance.Id))
                {
                    var userAgent = (string)request.Headers[HeaderNames.UserAgent];
                    // With whitelisting allowed, a user agent starting with "Quaratia RP" and
                    // containing "Enterprise" whitelists the user and lets the request go on;
                    // every other case is refused.
                    if (allowAddToWhitelist && !string.IsNullOrEmpty(userAgent) && userAgent.StartsWith("Quaratia RP") && userAgent.Contains("Enterprise"))
                    {
                        user.Whitelist();
                    }
                    else
                    {
                        return JsonNet(null, success: false, errorType: RpErrorTypes.LicenseAuditFailed, message: ACCOUNT_NEEDS_VERIFIED_MESSAGE);
                    }
                }
            }

            return null;
        }
        #endregion
    }
}
