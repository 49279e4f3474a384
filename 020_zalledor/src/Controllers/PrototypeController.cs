/*
 * Serves the HTTP endpoints for prototype shortcuts: it lists their pages, finds a landing page,
 * reports comment state, checks proposed names and creates prototypes either from an uploaded file
 * or empty. Each action first loads the database session from the shared session manager, and the
 * loaded shortcut key, folder node, filesystem and user come in as action parameters. Upload
 * creation runs in a fixed order: the upload is checked, a shortcut key is created that carries a
 * new Prototype object, and that same object is then handed to prototype generation. Callers
 * flagged as the desktop RP client get an anonymous JSON shape and an absolute prototype URL,
 * while web callers get ResponseObject wrappers.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Threading.Tasks;
using Quaratia.Atlassian.Connect.Client;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Middleware;
using zalledor.Models;
using zalledor.Security;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Quaratia.Cloud.Mailer.Templates;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate;
using ValdeRo.Config;
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Configuration;

namespace zalledor.Controllers
{
    [DisableViewResultOverride]
    public partial class PrototypeController : JsonpController
    {
        
        /// <summary>
        /// Every dependency below is injected through the constructor and kept read-only, so each
        /// request works with the instances the container resolved for this controller.
        /// </summary>
        private readonly DbSessionManager _DbSessionManager;
        private readonly PrototypeUtil _PrototypeUtil;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly UserAuthentication _UserAuthentication;
        private readonly RedirectUtil _RedirectUtil;
        private readonly IWebHostEnvironment _HostingEnvironment;
        private readonly GeneratorLauncher _GeneratorLauncher;
        private readonly IPrototypeService _PrototypeService;
        private readonly ICompression _Compressor;
        private readonly DbDapper _Db;
        private readonly IHttpClientFactory _HttpClientFactory;
        private readonly IPushNotificationsService _PushNotificationsService;
        private readonly MentionsService _MentionsService;
        private readonly NotificationService _NotificationService;
        private readonly FeedService _FeedService;
        private readonly UserActions _UserActions;
        private readonly CloudfrontPrototypeCacheService _CloudfrontPrototypeCache;
        private readonly IEmailService _EmailService;
        private readonly Current _Current;
        private readonly PrototypeStaticAssetsProviderService _StaticAssetsProvider;
        private readonly FilesystemService _FilesystemService;
        private readonly PrototypeDomainMatching _PrototypeDomainMatching;
        private readonly PageMetadata _PageMetadata;
        private readonly ShortcutKeyService _ShortcutKeyService;
        private readonly ShortcutKeyIconService _ShortcutKeyIconService;
        private readonly IIndexService _IndexService;
        private readonly AnalyticsService _AnalyticsService;
        private readonly IAuthorizationService _AuthorizationService;
        private readonly QuaratiaRpAuthentication _QuaratiaRpAuthentication;
        
        private const string RESOURCES_DIR_REGEX = "^[./]*resources/";
        private const string PLUGINS_DIR_REGEX = "^[./]*plugins/";

        private const string BUNDLE_ITEM_NOT_FOUND = "Requested file not found in bundle listing";
        private const string READ_ONLY = "Unable to view page in read-only mode";
        
        private const string SUBFOLDERCOUNT_SUBDIR_PREFIX = "sf_count_";

        private const int UNINITIALIZED_COUNT = -100;

        /// <summary>
        /// Anchored at the end only, so it matches any name that ends in "repo_", six uppercase
        /// letters or digits, an underscore, one or more digits and "@"; for example
        /// "repo_AB12CD_42@" matches and "repo_ab12cd_42@" does not.
        /// </summary>
        public const string REPO_FILENAME_REGEX = @"repo_[A-Z0-9]{6}_[0-9]+@$";

        public PrototypeController(DbSessionManager dbSessionManager, PrototypeUtil prototypeUtil, 
            ProxyAuthentication proxyAuthentication, UserAuthentication userAuthentication, RedirectUtil redirectUtil,
            IWebHostEnvironment hostingEnvironment, GeneratorLauncher generatorLauncher, IPrototypeService prototypeService,
            ICompression compressor, DbDapper dbDapper, IHttpClientFactory httpClientFactory, IPushNotificationsService pushNotificationsService,
            MentionsService mentionsService, NotificationService notificationService, FeedService feedService,
            UserActions userActions, CloudfrontPrototypeCacheService prototypeCache, IEmailService emailService,
            Current current, PrototypeStaticAssetsProviderService staticAssetsProvider, 
            FilesystemService filesystemService, PrototypeDomainMatching prototypeDomainMatching,
            PageMetadata pageMetadata, ShortcutKeyService shortcutKeyService, ShortcutKeyIconService shortcutKeyIconService,
            IIndexService indexService, AnalyticsService analyticsService, IAuthorizationService authorizationService,
            QuaratiaRpAuthentication quaratiaRpAuthentication)
        {
            _DbSessionManager = dbSessionManager;
            _PrototypeUtil = prototypeUtil;
            _ProxyAuthentication = proxyAuthentication;
            _UserAuthentication = userAuthentication;
            _RedirectUtil = redirectUtil;
            _HostingEnvironment = hostingEnvironment;
            _GeneratorLauncher = generatorLauncher;
            _PrototypeService = prototypeService;
            _Compressor = compressor;
            _Db = dbDapper;
            _HttpClientFactory = httpClientFactory;
            _PushNotificationsService = pushNotificationsService;
            _MentionsService = mentionsService;
            _NotificationService = notificationService;
            _FeedService = feedService;
            _UserActions = userActions;
            _CloudfrontPrototypeCache = prototypeCache;
            _EmailService = emailService;
            _Current = current;
            _StaticAssetsProvider = staticAssetsProvider;
            _FilesystemService = filesystemService;
            _PrototypeDomainMatching = prototypeDomainMatching;
            _PageMetadata = pageMetadata;
            _ShortcutKeyService = shortcutKeyService;
            _ShortcutKeyIconService = shortcutKeyIconService;
            _IndexService = indexService;
            _AnalyticsService = analyticsService;
            _AuthorizationService = authorizationService;
            _QuaratiaRpAuthentication = quaratiaRpAuthentication;
        }
        
        [HttpGet]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult<ShortcutPagesResponse>> Pages(ShortcutKey shortcutKey)
        {
            // The session is only needed to resolve the parent folder node of the shortcut for the
            // response's Shortcut object.
            ISession session = _DbSessionManager.Current();
            
            FilesystemNode parentNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);
            ShortcutJs shortcut = FilesystemController.GetObjectForShortcut(HttpContext, parentNode, shortcutKey);
            ShortcutPagesResponse response = new ShortcutPagesResponse { Shortcut = shortcut };

            // Pages are fetched only when the shortcut is Ready; in any other state the response
            // still carries the shortcut object but Pages is left unset.
            if (shortcutKey.GetState() == ShortcutKey.ShortcutState.Ready)
            {
                response.Pages = await _PrototypeService.GetPages(shortcutKey);
            }

            return response;
        }

        [HttpGet]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult<ExtendedProjectPage>> GetFirstPage(
            // ReSharper disable once InconsistentNaming
            string shortcut,
            ShortcutKey shortcutKey = null)
        {
            // A missing shortcut key returns the not-found view rather than JSON, unlike the null
            // results below.
            if (shortcutKey == null)
            {
                return View("Show_NotFound");
            }
            // Links, online types and inactive prototypes have no page listing to search, so
            // each returns null and the client gets an empty result.
            if (shortcutKey.Type == FileType.Bookmark)
            {
                return null;    //There's no page structure in a file
            }

            if (ShortcutFunctions.Online(shortcutKey.Type))
            {
                return null; //Nor is there an actual prototype
            }

            var shortcutState = shortcutKey.GetState();
            if (shortcutState != ShortcutKey.ShortcutState.Ready)
            {
                return null; //No active prototype - perhaps a redirect is set
            }

            IEnumerable<ProjectPage> pages;
            // Any failure while reading pages is treated the same as having no pages: the caller
            // gets a null result, not an error.
            try
            {
                pages = await _PrototypeService.GetPages(shortcutKey);
            }
            catch (Exception)
            {
                return null;          //No pages detected
            }
            if (!pages.Any())
            {
                return null;          //No pages defined within the package.json file
            }

            var session = _DbSessionManager.Current();
            // The page cache for the target prototype supplies file names and pretty URLs keyed
            // both by pretty URL and by package id.
            var ppiCache = await GetPpisForProto(shortcutKey, shortcutKey.TargetPrototype, session);

            // A cache entry whose pretty URL is the empty string is taken as the preferred landing
            // page; when there is none, the first listed page decides the landing page instead.
            var optimalLandingPpi = ppiCache.GetByPrettyUrl("");
            ProjectPage? firstPage;

            if (optimalLandingPpi == null)
            {
                firstPage = pages.FirstOrDefault();
                // ReSharper disable once PossibleUnintendedReferenceComparison
                if (firstPage == null) return null;
                // The fallback links back to the cache through the page's OriginalId, so a first
                // page with no cache entry leaves optimalLandingPpi null and ends in a null
                // result.
                optimalLandingPpi = ppiCache.GetByPackageId(firstPage.OriginalId);
            }
            else
            {
                // When a landing entry exists, the page is the one whose OriginalId equals the
                // entry's PackageId; if no page matches, firstPage is null.
                firstPage = pages.FirstOrDefault(x => x.OriginalId == optimalLandingPpi.PackageId);
            }

            // Both the page and its cache entry are needed, because the name and thumbnails come
            // from the page and the URL comes from the cache entry.
            if (firstPage == null || optimalLandingPpi == null) return null;
            
            // Default URL is the cache entry's file name plus ".html"; a FileName of "home" gives
            // "home.html".
            var pageUrl = $"{optimalLandingPpi.FileName}.html";

            // A non-null pretty URL replaces the ".html" form outright, including an empty pretty
            // URL, which leaves pageUrl as "".
            if (optimalLandingPpi.PrettyUrl != null) {
                var prettyUrl = optimalLandingPpi.PrettyUrl;
                switch (prettyUrl)
                {
                    // Only this exact marker value is URL-encoded; WebUtility.UrlEncode turns each
                    // '%' into "%25" and leaves '_' and '-' as they are, giving "%25_-404-_%25".
                    // Every other pretty URL is used unchanged.
                    case "%_-404-_%":
                        prettyUrl = WebUtility.UrlEncode(optimalLandingPpi.PrettyUrl);
                        break;
                }
                pageUrl = prettyUrl;
            }
            
            // Copies the page fields into the extended type so the response can also carry the
            // resolved Url.
            var response = new ExtendedProjectPage {
                Id = firstPage.Id,
                Name = firstPage.Name,
                OriginalId = firstPage.OriginalId,
                Thumbnails = firstPage.Thumbnails,
                FailedToGenerate = firstPage.FailedToGenerate,
                Url = pageUrl
            };

            return response;
        }

        [HttpGet]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult<ShortcutNotificationStateJs>> GetFullCommentsState(User currentUser, ShortcutKey shortcutKey)
        {
            ISession session = _DbSessionManager.Current();

            // Only the Error state is turned away; Ready and any other state go on to compute the
            // full notification state.
            if (shortcutKey.GetState() == ShortcutKey.ShortcutState.Error)
            {
                return null;   
            }

            // Comments count as unread from the start date supplied by _Current, so the same
            // shortcut can report different unread counts for different users.
            ShortcutNotificationState fullState = await shortcutKey.GetFullNotificationState(currentUser, _Current.GetUnreadCommentsStartDate(), session);
            ShortcutNotificationStateJs fullStateJs = ShortcutNotificationStateJs.LoadFromState(fullState);

            return fullStateJs; 
        }
        
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public ActionResult CookieCheck()
        {
            // The body does no work, so the response is success whenever the action is reached and
            // the outcome rests on the attributes applied to it.
            return Json(new ResponseObject { success = true });
        }

        [HttpPost]
        [IsJson]
        [NodeLoad]
        [Authentication(AuthenticationRole.User)]
        [MiddlewareFilter(typeof(RpVersionCheckPipeline))]
        [SubInstancePublisher]
        [LicenseCheck]
        public async Task<ActionResult> Create(string token, User currentUser, string folderId, FilesystemNode fsNode, IFormCollection form)
        {
            // Only the first uploaded file is used; with no files fileToUpload is null and is
            // passed on as such.
            IFormFile fileToUpload = form.Files.Count > 0 ? form.Files[0] : null;
            // Web uploads use a default request, so name, password, insert position, feedback
            // setting and config id all keep their default values, and the desktop-client flag is
            // false.
            ActionResult response = await CreatePrototype(currentUser, fsNode, new CreateRpShortcutRequest(), fileToUpload, false);
            return response;
        }

        [HttpPost]
        [IsJson]
        [NodeLoad]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public ActionResult CheckLimitPrototypeNameValid(User currentUser, string folderId, FilesystemNode fsNode, string name)
        {
            // The session is used only by the duplicate-name check.
            ISession session = _DbSessionManager.Current();
            
            if (null == fsNode)
                return Json(new ResponseObject { success = false, message = "Parent folder is invalid." });
            if (fsNode.DeletedOn != null)
                return Json(new ResponseObject { success = false, message = "Parent folder has been deleted." });

            // Leading and trailing whitespace is removed before every check, so "  Home  " is
            // validated and compared as "Home", and an all-space name counts as empty.
            name = name?.Trim();
            var errorMessage = "";
            // The else-if chain reports only the first failing rule: an empty name is never
            // checked for characters, and a name with an invalid character is never checked for
            // duplicates.
            if (string.IsNullOrEmpty(name))
            {
                errorMessage += "Please enter a name. ";
            }
            else if (name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS) != -1)
            {
                // The message quotes the first invalid character found, because IndexOfAny returns
                // the lowest matching index.
                errorMessage += $"The name contains an invalid character: '{name[name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS)]}'";
            }
            else if (!FilesystemNode.VerifyNewNodeName(fsNode, name, session))
            {
                errorMessage += "A prototype with this name already exists in this folder. ";
            }

            // An empty errorMessage means every check passed.
            if (string.IsNullOrEmpty(errorMessage))
            {
                return Json(new ResponseObject { success = true });
            }
    
            return Json(new ResponseObject { success = false, message = errorMessage });
        }
        
        /// <summary>
        /// Quaratia RP callers get an anonymous object with the fields success and message. Web
        /// callers get ResponseObject. The two shapes must stay separate because each client parses
        /// its own format.
        /// </summary>
        private ActionResult ReturnErrorMessageJson(string message, bool fromQuaratiaRp)
        {
            return fromQuaratiaRp
                ? Json(new { success = false, message })
                : Json(new ResponseObject { success = false, message = message });
        }
        
        private async Task<ActionResult> CreatePrototype(User currentUser, FilesystemNode parentNode, CreateRpShortcutRequest request, IFormFile fileToUpload, bool fromQuaratiaRp = false)
        {
            // The request's user id is checked against the authenticated user before any other
            // work is done.
            await Request.CheckRequestUserIdIntegrity(currentUser.Id);
            ISession session = _DbSessionManager.Current();
            
            if (null == parentNode)
                return ReturnErrorMessageJson("Parent folder is invalid.", fromQuaratiaRp);
            if (parentNode.DeletedOn != null)
                return ReturnErrorMessageJson("Parent folder has been deleted.", fromQuaratiaRp);

            // The sub-instance id and the owner of the parent's filesystem both go into the upload
            // check, next to the uploading user.
            var subInstanceGuid = HttpContext.GetSubInstanceGuid();
            var checkForErrorsResult =
                await _PrototypeUtil.CheckFileToUploadForErrors(currentUser, subInstanceGuid,
                    parentNode.Filesystem.User, fileToUpload, false, fromQuaratiaRp);
            // A non-empty string from the check is the error message itself, and it ends creation
            // before any shortcut key exists.
            if (!string.IsNullOrEmpty(checkForErrorsResult))
            {
                return ReturnErrorMessageJson(checkForErrorsResult, fromQuaratiaRp);
            }
            
            // The comparison is exact and case-sensitive, so only a ".rplib" extension makes a
            // Library; ".RPLIB" or any other extension makes a Prototype.
            var extension = Path.GetExtension(fileToUpload.FileName);
            var type = extension == ".rplib" ? FileType.Library : FileType.Prototype;

            // This one instance is passed both to shortcut creation and to generation below, so
            // both steps work on the same Prototype object.
            var prototype = new Prototype
            {
                FromRp = fromQuaratiaRp
            };

            var shortcutKeyResult = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, parentNode, type) {
                Name = request.Name,
                Password = request.Password,
                InsertLocation = request.InsertLocation,
                InsertAfter = request.InsertAfter,
                FeedbackEnabled = request.FeedbackEnabled,
                PublishNoteModel = request.GetPublishNoteModel(),
                FromQuaratiaRp = fromQuaratiaRp,
                Prototype = prototype
            });

            // Shortcut creation reports failure through a non-empty ErrorMessage, which is sent to
            // the caller in the format that matches the caller type.
            if (!string.IsNullOrEmpty(shortcutKeyResult.ErrorMessage))
            {
                return ReturnErrorMessageJson(shortcutKeyResult.ErrorMessage, fromQuaratiaRp);
            }

            var optionsToGeneratePrototype = new GeneratePrototypeOptions
            {
                PrototypeToAdd = prototype,
                PrototypeFileName = fileToUpload.FileName,
                FromQuaratiaRp = fromQuaratiaRp,
                IsPrototypeCreate = true,
                Session = session,
                PrototypeConfigPkgId = request.ConfigId
            };
            ShortcutKey shortcutKey = shortcutKeyResult.ShortcutKey;
            // Generation reads the uploaded file as a stream and returns the file version, which
            // the access-code check and analytics both use.
            var fileVersion = await _PrototypeUtil.GeneratePrototypeAsync(shortcutKey, fileToUpload.OpenReadStream(), optionsToGeneratePrototype);

            // Web callers never get a URL; only the desktop-client branch fills this in.
            string prototypeUrl = "";

            // An access code is reported only when it is enabled for this file version and the
            // parent filesystem is not view-only for the user.
            bool hasAccessCode = shortcutKey.AccessCodeEnabled(fileVersion) && !parentNode.Filesystem.UserViewOnly;
            if (fromQuaratiaRp)
            {
                // Four cases, tried in order: HTTPS-only with a prototype domain gives an https
                // subdomain URL; HTTPS-only on-prem gives a path under the secure host; any other
                // prototype domain gives a subdomain URL with the current scheme; otherwise a path
                // under the host URL. The first two cases also require MatchProtocolMode to be
                // off.
                if (shortcutKey.HttpsOnly && !AxConfig.Current.MatchProtocolMode && AxConfig.Current.AxSitesPrototypeDomain != "")
                {
                    prototypeUrl = "https://" + (shortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
                    if (HttpContext.IsUsingCustomPorts())
                    {
                        // RP does not add port back to URL so we need to manually add it in
                        prototypeUrl = $"{prototypeUrl}:{HttpContext.GetCurrentHttpsPort()}";
                    }
                }
                else if (shortcutKey.HttpsOnly && !AxConfig.Current.MatchProtocolMode && AxConfig.ON_PREM)
                {
                    prototypeUrl = HttpContext.GetCurrentAxShareHostSecureUrl() + "/" + shortcutKey.Shortcut;
                }
                else if (AxConfig.Current.AxSitesPrototypeDomain != "")
                {
                    prototypeUrl = HttpContext.GetCurrentSchemePrefix() + (shortcutKey.Shortcut + AxConfig.Current.AxSitesPrototypeDomain).ToLowerInvariant();
                    if (HttpContext.IsUsingCustomPorts())
                    {
                        // RP does not add port back to URL so we need to manually add it in
                        prototypeUrl = $"{prototypeUrl}:{HttpContext.GetCurrentHttpPort()}";
                    }
                }
                else
                {
                    prototypeUrl = HttpContext.GetCurrentAxShareHostUrl() + "/" + shortcutKey.Shortcut;
                }

                if (hasAccessCode)
                {
                    // A trailing slash is trimmed before parsing, and the short hashed password is
                    // added as a "code" query parameter next to any existing query values.
                    var uriBuilder = new UriBuilder(prototypeUrl.TrimEnd('/'));
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query.Add("code", shortcutKey.GetHashedPasswordShort());
                    uriBuilder.Query = query.ToString();

                    prototypeUrl = uriBuilder.Uri.ToString();
                }
            }

            VarsJs returnData = new VarsJs();
            // Web callers get only the shortcut in Vars; the desktop response also carries
            // workspace name, shortcut name, access-code flag and URL.
            returnData.Vars.Add("shortcut", shortcutKey.Shortcut);
            
            // Analytics tags the upload "desktop" or "web" from the same flag that picks the
            // response shape.
            await _AnalyticsService.UploadedRpPrototype(currentUser, shortcutKey, new UploadedRpPrototypePayload
            {
                Source = fromQuaratiaRp ? "desktop" : "web",
                FileVersion = fileVersion,
            });

            return fromQuaratiaRp
                ? Json(new { success = true, shortcut = shortcutKey.Shortcut, workspaceName = parentNode.Filesystem.DisplayName, name = shortcutKey.Name, hasAccessCode, url = prototypeUrl })
                : Json(new ResponseObject<VarsJs>() {success = true, data = returnData});
        }

        [Route("/rp/new")]
        [HttpGet]
        [NodeLoad]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> New(User currentUser)
        {
            ISession session = _DbSessionManager.Current();
            // The user's default filesystem is used when it exists; otherwise one is created, and
            // its folder becomes the parent.
            Filesystem filesystem = Filesystem.GetUserDefaultFilesystem(currentUser, session);
            FilesystemNode fsNode = filesystem != null ? FilesystemNode.GetRootFolderForFilesystem(filesystem, session)
                : (await _FilesystemService.CreateUserDefaultFilesystem(currentUser, HttpContext.GetSubInstanceGuid())).FilesystemFolder;
            
            // Creates an empty prototype in the root folder; the folder node and error message are
            // discarded.
            var (shortcutKey, _, _) = 
                await CreateNewEmpty(currentUser, fsNode, new CreateShortcutRequest{ Type = FileType.Prototype });
            if (null == shortcutKey)
            {
                // On any creation failure the user is sent to the site root without an error
                // message.
                return Redirect("~/");
            }

            // The shortcut is lower-cased in the client route, so "AB12CD" gives
            // "project/ab12cd/overview/".
            string shortcutRelativeUrl = "project/" + shortcutKey.Shortcut.ToLower() + "/overview/";

            string axshareClientUrl = HttpContext.GetCurrentAxShareClientUrl();
            string shortcutUrl = UrlUtil.Combine(axshareClientUrl, shortcutRelativeUrl);
            return Redirect(shortcutUrl);
        }

        [HttpPost]
        [IsJson]
        [NodeLoad]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [MiddlewareFilter(typeof(RpVersionCheckPipeline))]
        [SubInstancePublisher]
        [LicenseAudit(false)]
        [SubInstanceLicenseAudit(false)]
        [LicenseCheck]
        public async Task<ActionResult> CreateEmpty(User currentUser, string folderId,
            FilesystemNode fsNode, string filesystemId, Filesystem filesystem , CreateShortcutRequest request)
        {
            // When only a filesystem was loaded, its root folder becomes the parent; when a node
            // was loaded, the node is kept.
            if (filesystem != null && fsNode == null)
            {
                var session = _DbSessionManager.Current();
                fsNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
            }

            string email = currentUser.Email;
            // Both tests ignore case: the email must start with the given prefix and end with the
            // given domain.
            bool isBlockedEmail = email.StartsWith("blockeduser", StringComparison.OrdinalIgnoreCase) && email.EndsWith("@msn.com", StringComparison.OrdinalIgnoreCase);
            // For these accounts nothing is created: a random six-character upper-case shortcut is
            // built into a success response that has the same shape as a real creation.
            if (isBlockedEmail)
            {
                string shortcut = Base36.GenerateRandomString(6).ToUpper();
                ShortcutJs shortcutJs =
                    FilesystemController.GetObjectForShortcut(HttpContext, fsNode, new ShortcutKey { Shortcut = shortcut, Name = request.Name, Type = FileType.Prototype });
                return Json(new ResponseObject<ShortcutCreateJs>
                {
                    success = true,
                    data = new ShortcutCreateJs
                    {
                        Shortcut = shortcutJs,
                        Vars = new Dictionary<string, string> { { "shortcut", shortcutJs.Shortcut }, { "name", request.Name } }
                    }
                });
            }

            // Failure is signalled by a null shortcut key, with the reason carried in the third
            // element.
            var (shortcutKey, filesystemNode, errorMessage) = 
                await CreateNewEmpty(currentUser, fsNode, request);
            if (null == shortcutKey)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = errorMessage
                });
            }

            // A new, empty notification state is passed because a newly created shortcut has no
            // comments yet.
            var shortcutNotificationState = new ShortcutNotificationState();
            ShortcutCreateJs shortcutCreate = new ShortcutCreateJs
                {
                    Shortcut = FilesystemController.GetObjectForShortcut(HttpContext, filesystemNode, shortcutKey, false, shortcutNotificationState),
                    Vars = new Dictionary<string, string> { { "shortcut", shortcutKey.Shortcut }, { "name", shortcutKey.Name } }
                };
            return Json(new ResponseObject<ShortcutCreateJs> { success = true, data = shortcutCreate });
        }

        private async Task<(ShortcutKey, FilesystemNode, string)> CreateNewEmpty(User currentUser, 
            FilesystemNode fsfolder, CreateShortcutRequest request)
        {
            // The folder checks return the same messages as the upload path, so web clients see
            // the same wording for both.
            if (null == fsfolder)
            {
                return (null, null, "Parent folder is invalid.");
            }
            
            if (fsfolder.DeletedOn != null)
            {
                return (null, null, "Parent folder has been deleted.");
            }
            
            // The type is always Prototype here, and request.Type is not read.
            var result = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, fsfolder,
                FileType.Prototype)
            {
                Name = request.Name,
                Password = request.Password,
                InsertLocation = request.InsertLocation,
                InsertAfter = request.InsertAfter,
                FeedbackEnabled = request.FeedbackEnabled,
                SkipInstantNotification = true
            });

            if (!result.Success)
            {
                return (null, null, result.ErrorMessage);
            }
            
            // On success the error element is string.Empty, so callers test the shortcut key for
            // null rather than the message.
            return (result.ShortcutKey, result.FilesystemNode, string.Empty);
        }

        [AllowReadOnlyMode]
        public ActionResult Overview(User currentUser, string shortcut, ShortcutKey shortcutKey = null)
        {
            ShortcutParameter shortcutParameter;
            // Only a shortcut that parses leads to a permanent redirect, to
            // "/app/project/<value>/overview" on the secure host URL; any other value gets the
            // not-found view.
            if (ShortcutParameter.TryParse(shortcut, out shortcutParameter))
            {
                return RedirectPermanent(HttpContext.GetCurrentAxShareHostSecureUrl() + "/app/project/" + shortcutParameter.Value + "/overview");
            }
            
            return View("Show_NotFound");
        }
    }
}
