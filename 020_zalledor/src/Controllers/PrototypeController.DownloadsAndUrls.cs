/*
 * Hands out prototype source files and builds viewer URLs for shortcuts. The download actions
 * first run a shortcut check, then zip a repository revision, stream the stored file on-prem, or
 * hand back a signed storage URL in the cloud. ProcessUrl rewrites one URL found in served content
 * into a relative, edge-cached or hosted address, using ResolvePath and GetHostedUrl.
 * VerifyShortcutExists and VerifyShortcutForRp return null when the shortcut may proceed;
 * otherwise they return a view or a JSON error for the caller to return at once. The redirect
 * actions add the viewer token parameter to a URL only after it passes the allowed-host check.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Models;
using zalledor.Security;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using NHibernate;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using System.Net;
using System.Collections.Concurrent;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        [PrototypeLoad]
        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [IsPhysicalFileDownload]
        public async Task<ActionResult> DownloadRpFile(string shortcut, ShortcutKey shortcutKey)
        {
            // Returns null only when the shortcut may be served; any other result is a not-found,
            // waiting, timeout or deleted view.
            var result = VerifyShortcutExists(shortcutKey);
            if (result != null)
            {
                return result;
            }

            // File names that match REPO_FILENAME_REGEX are repository revisions, and these are
            // rebuilt and zipped rather than read from the file bucket.
            var match = Regex.Match(shortcutKey.TargetPrototype.FileName, REPO_FILENAME_REGEX);
            if (match.Success)
            {
                // The repository shortcut name is the 6 characters starting at index 5 of the
                // match. The revision is everything from index 12 with '@' removed, so int.Parse
                // below throws unless that rest is digits.
                var repoName = match.Value.Substring(5, 6);
                var revNumber = match.Value.Substring(12).Replace("@", "");

                var session = _DbSessionManager.Current();
                // This is a second shortcut, found by that 6-character name, and its Repository is
                // what gets zipped.
                var shortcutObj = ShortcutKey.GetFromShortcut(repoName, session);
                var filePath = await VersionsController.DownloadAndZipRevisionProto(int.Parse(revNumber), shortcutObj.Repository);

                // The download name is built from the requested shortcut, not the stored file
                // name. Library shortcuts get ".rplib" and every other type gets ".rp".
                var fileName = shortcut + (shortcutObj.Type == FileType.Library ? ".rplib" : ".rp");
                return new PhysicalFileResult(filePath, "application/octet-stream")
                {
                    FileDownloadName = fileName
                };
            }
            else if (shortcutKey.Repository != null)
            {
                // A repository shortcut whose file name does not match the revision pattern has
                // nothing to zip, so it is reported as not found.
                return View("Show_NotFound");
            }

            // On-prem the file is streamed through this server under its stored name. In the cloud
            // the client is redirected to a signed URL instead.
            if (AxConfig.ON_PREM)
            {
                var (stream, _) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3RpFileBucket, shortcutKey.TargetPrototype.S3FileKey);
                // This path always sends "application/binary", unlike DownloadRpFileUrl, which
                // uses the content type returned by storage.
                return File(stream, "application/binary", shortcutKey.TargetPrototype.FileName);
            }
            else
            {
                // The expiry argument is 300 * 60 = 18000, the same value DownloadRpFileForViewer
                // uses.
                var signedUrlForImportFile = AxStorage.GetFileUrl(AxConfig.Current.S3RpFileBucket, shortcutKey.TargetPrototype.S3FileKey, 300 * 60, ContentDisposition.Inline);
                return this.Redirect(signedUrlForImportFile);
            }
        }

        [IsAxversion]
        [PrototypeLoad]
        [AllowReadOnlyMode]
        [IsPhysicalFileDownload]
        [IgnoreCorsGate]
        public ActionResult DownloadCloudLibrary(string token, string shortcut, ShortcutKey shortcutKey, Guid rpPrototypeId, List<FileType> typesFilter)
        {
            var session = _DbSessionManager.Current();

            // Finds the filesystem node that targets this shortcut. A null node or a node in any
            // other workspace ends in the generic error below.
            var filesystemNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

            if (filesystemNode != null && filesystemNode.Filesystem.Id == _Current.GetDefaultCloudLibrariesWorkspaceId())
            {
                // This is a direct method call, so the filters declared on DownloadRpFileForViewer
                // do not run for it. The workspace check above is what decides whether this path
                // is taken.
                return DownloadRpFileForViewer(token, shortcut, shortcutKey, rpPrototypeId, typesFilter);
            }

            return Json(new RpResponseObject(false, RpErrorTypes.ValdeRoError));
        }

        [IsAxversion]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [IsPhysicalFileDownload]
        [IgnoreCorsGate]
        [LicenseCheck]
        public ActionResult DownloadRpFileForViewer(string token, string shortcut, ShortcutKey shortcutKey, Guid rpPrototypeId, List<FileType> typesFilter)
        {
            // With a non-null typesFilter, a shortcut whose Type is not in the list is rejected as
            // ShortcutTypeMissMatch before any state check.
            var result = VerifyShortcutForRp(shortcutKey, typesFilter);
            if (result != null)
            {
                return result;
            }

            // Guid.Empty means the caller sent no id. When the sent id equals the current target
            // prototype, success is returned with a null URL and no download address is issued.
            if (rpPrototypeId != Guid.Empty && shortcutKey.TargetPrototype.Id == rpPrototypeId)
            {
                return new JsonResult(new RpResponseObject(true, RpErrorTypes.None)
                {
                    Payload = new Tuple<string, Guid, string>(null, rpPrototypeId, shortcutKey.Name)
                });
            }

            string fileUrl;
            if (shortcutKey.Repository != null)
            {
                // Repository shortcuts are always downloaded through the versions DownloadRevision
                // endpoint, whatever the hosting mode.
                fileUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + "/versions/DownloadRevision?shortcut=" + shortcut;
            }
            else
            {
                if (!AxConfig.ON_PREM)
                {
                    // Cloud: a signed storage URL with the same 300 * 60 expiry argument as
                    // DownloadRpFile.
                    fileUrl = AxStorage.GetFileUrl(AxConfig.Current.S3RpFileBucket, shortcutKey.TargetPrototype.S3FileKey, 300 * 60, ContentDisposition.Inline);
                }
                else
                {
                    // On-prem: points the client at DownloadRpFileUrl on this host, which streams
                    // the file itself.
                    fileUrl = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + Url.Action("DownloadRpFileUrl", "Prototype", new { shortcut });
                    // The caller's token is URL-encoded and appended, so the follow-up request
                    // carries it.
                    fileUrl = fileUrl + "?token=" + WebUtility.UrlEncode(token);
                }
            }

            // The payload tuple order is file URL, target prototype id, then shortcut name.
            return new JsonResult(new RpResponseObject(true, RpErrorTypes.None)
            {
                Payload = new Tuple<string, Guid, string>(fileUrl, shortcutKey.TargetPrototype.Id, shortcutKey.Name)
            });
        }

        [IsAxversion]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [IsPhysicalFileDownload]
        [IgnoreCorsGate]
        [LicenseCheck]
        public async Task<ActionResult> DownloadRpFileUrl(string token, string shortcut, ShortcutKey shortcutKey)
        {
            if (!AxConfig.ON_PREM)
            {
                // Cloud callers receive signed URLs from DownloadRpFileForViewer and never reach
                // this action.
                throw new InvalidOperationException("This should only be used for onprem.");
            }

            var (stream, contentType) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3RpFileBucket, shortcutKey.TargetPrototype.S3FileKey);
            return File(stream, contentType, shortcutKey.TargetPrototype.FileName);
        }

        [IsAxversion]
        [AllowReadOnlyMode]
        [HttpPost]
        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [IgnoreCorsGate]
        [LicenseCheck]
        public ActionResult GetProjectNameAndTypeForViewer(string token, string shortcut, ShortcutKey shortcutKey)
        {
            // No type filter is passed, so only the null, client-version and state checks apply.
            var result = VerifyShortcutForRp(shortcutKey);
            if (result != null)
            {
                return result;
            }

            return new JsonResult(new RpResponseObject(true, RpErrorTypes.None)
            {
                Payload = new { shortcutKey.Name, shortcutKey.Type }
            });
        }

        [Authentication(AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetPrototypeUrl(string url)
        {
            // Same builder as GetVtkPrototypeUrl; only this action carries the User authentication
            // attribute.
            return await BuildVtkPrototypeUrlAction(url);
        }

        [AllowReadOnlyMode]
        public async Task<ActionResult> GetVtkPrototypeUrl(string url)
        {
            return await BuildVtkPrototypeUrlAction(url);
        }

        [NonAction]
        private async Task<ActionResult> BuildVtkPrototypeUrlAction(string url)
        {
            // Only local URLs or URLs on an allowed host get a token appended. Anything else gets
            // a 400 response and no redirect.
            if (!Url.IsLocalUrl(url) && !await HostUrlFunctions.VerifyAllowedHostsAsync(Request, url))
                return BadRequest();
            var builder = new UriBuilder(url);
            // The token is derived from _UserAuthentication.UserGuid and this request.
            var httpParam = ViewerAuthentication.GetVtkHttpParam(_UserAuthentication.UserGuid, Request);
            // UriBuilder.Query keeps its leading '?'. An existing "?a=1" therefore becomes "?a=1&"
            // plus the param, while an empty query becomes just the param.
            if (string.IsNullOrEmpty(builder.Query))
            {
                builder.Query = httpParam;
            }
            else
            {
                builder.Query = builder.Query + "&" + httpParam;
            }
            return new RedirectResult(builder.ToString());
        }

        [AllowReadOnlyMode]
        [Authentication(AuthenticationRole.User)]
        public ActionResult GetViewerParams(User currentUser)
        {
            // Two values are sent: a viewer token for the current user and the in-app mode token
            // for this request.
            var viewerParams = new PrototypeViewerParams
            {
                Params = new Dictionary<string, string>()
                {
                    { "vtk", ViewerAuthentication.GetVtk(currentUser.Id, Request) },
                    { "iam", InAppModeResolver.GetInAppModeToken(HttpContext) }
                }
            };

            // no-store and no-cache keep these per-user tokens out of any cache.
            HttpContext.Response.GetTypedHeaders().CacheControl = new CacheControlHeaderValue
            {
                NoStore = true,
                NoCache = true,
            };

            return Json(new ResponseObject<PrototypeViewerParams> { success = true, data = viewerParams });
        }

        [AllowReadOnlyMode]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> GetPrettyPrototypeUrl(User currentUser, string url, string shortcutText, string root)
        {
            // Same local-or-allowed-host rule as BuildVtkPrototypeUrlAction.
            if (!Url.IsLocalUrl(url) && !await HostUrlFunctions.VerifyAllowedHostsAsync(Request, url))
                return BadRequest();
            var session = _DbSessionManager.Current();
            var shortcutKey = ShortcutKey.GetFromShortcut(shortcutText, session);

            if (shortcutKey.TargetPrototype != null && shortcutKey.TargetPrototype.IsRp9OrGreater)
            {
                return new RedirectResult(url + "start.html?" + ViewerAuthentication.GetVtkHttpParam(currentUser, Request));
            }

            // One lookup is by pretty URL for the empty path (the root page); the other is by the
            // root file name.
            var prettyDisplayInfo = PrototypePackageInfo.GetFromPrettyUrlAndShortcutForProto("", shortcutKey, shortcutKey.TargetPrototype, session);
            var prettyDisplayInfoFileName = PrototypePackageInfo.GetFromFileNameAndShortcutForProto(root, shortcutKey, shortcutKey.TargetPrototype, session);

            // Determining prettyDisplayInfo to be used, contingent on whether the applicable display is the pretty url or the original file name.
            PrototypePackageInfo applicableProtoDisplayInfo = null;
            // prettyurl
            if (prettyDisplayInfo != null)
            {
                // A pretty-URL match for the root takes precedence.
                applicableProtoDisplayInfo = prettyDisplayInfo;
            }
            // fallback to original filename
            else if (!string.IsNullOrEmpty(prettyDisplayInfoFileName.PrettyUrl))
            {
                // The file-name match is used only when it carries a non-empty PrettyUrl.
                applicableProtoDisplayInfo = prettyDisplayInfoFileName;
            }

            // With neither match, the root file name is used: url "x/" and root "Home" give
            // "x/Home.html?" plus the token param.
            return new RedirectResult(url + (applicableProtoDisplayInfo != null ? applicableProtoDisplayInfo.PrettyUrl : (root + ".html")) + "?" + ViewerAuthentication.GetVtkHttpParam(currentUser, Request));
        }

        private string ProcessUrl(ShortcutKey shortcutKey, Prototype prototypeToShow, string parentDirectoryPath,
            string original, Dictionary<string, string> fileNamesToPrettyUrls, int prettyUrlLevels, bool isPageJsFile, ProcessedUrlType urlType, bool isCustom404, GenerationManifest? genManifest, Func<string, Guid> filenameToPageId, bool forceSameOrigin = false)
        {
            // Trimming comes first, so surrounding whitespace affects neither the absolute-URL
            // check nor the extension.
            original = original.Trim();
            if (original.ToLower().Contains("http://") || original.ToLower().Contains("https://"))
            {
                return original;
            }

            var prefixedPath = "";
            for (var i = 0; i < prettyUrlLevels; i++)
            {
                // One "../" per pretty-URL level, so 2 levels give "../../".
                prefixedPath += @"../";
            }

            // The edge cache is used only in the cloud, only when the prototype has a
            // ResourceDirVersion, only for paths that match the resources-dir regex, and never for
            // paths ending in one of the SKIP_CLOUDFRONT_CACHING_FOR suffixes.
            var useEdgeCached = !AxConfig.ON_PREM && prototypeToShow.ResourceDirVersion != null && Regex.IsMatch(original, RESOURCES_DIR_REGEX)
                && !SKIP_CLOUDFRONT_CACHING_FOR.Any(x => original.EndsWith(x, StringComparison.OrdinalIgnoreCase));

            // The extension is the text after the last dot: "js/a.min.js" gives "js". With no dot
            // the index is -1, so the whole string is used.
            var extensionIndex = original.LastIndexOf(".", StringComparison.OrdinalIgnoreCase);
            var extension = original.Substring(extensionIndex + 1, (original.Length - extensionIndex - 1));
            if (CONTENT_EXTENSIONS.Contains(extension.ToLowerInvariant()))
            {
                // Contains("htm") matches both "htm" and "html".
                if (extension.ToLowerInvariant().Contains("htm"))
                {
                    // The map key is the text up to the first dot, in lower case: "Page.html"
                    // gives "page" and "a.b.html" gives "a".
                    var filename = original.Substring(0, original.IndexOf('.')).ToLowerInvariant();
                    if (fileNamesToPrettyUrls.ContainsKey(filename))
                    {
                        // With levels above 0, every "./" in the mapped URL is replaced by the
                        // prefix, so "./page" at 2 levels becomes "../../page".
                        return prefixedPath == "" ? fileNamesToPrettyUrls[filename] : fileNamesToPrettyUrls[filename].Replace("./", prefixedPath);
                    }
                }
                // rewrite url's for 404 pages
                else if (isCustom404)
                {
                    if (original.EndsWith("data.js") || original.EndsWith("axurerp_pagespecificscript.js"))
                    {
                        var indexLastSlash = original.LastIndexOf('/');
                        // Inserts the subfolder-count directory before the file name.
                        // "data/data.js" at level 1 becomes "data/" + SUBFOLDERCOUNT_SUBDIR_PREFIX
                        // + "1/data.js"; with no slash the insert goes at the start.
                        original = original.Insert(indexLastSlash != -1 ? indexLastSlash + 1 : 0, SUBFOLDERCOUNT_SUBDIR_PREFIX + prettyUrlLevels.ToString() + '/');
                    }
                }

                // Content files keep a relative path; they are routed through the edge cache only
                // when useEdgeCached holds.
                original = prefixedPath + original;
                if (!useEdgeCached)
                {
                    return original;
                }

                return GetCloudFrontResourceUrl(shortcutKey, prototypeToShow, original);
            }
            else if (useEdgeCached)
            {
                // Edge-cached non-content files skip all of the path fixes below.
                return GetCloudFrontResourceUrl(shortcutKey, prototypeToShow, original);
            }

            if (original[0] == '/')
            {
                // A leading slash is dropped: "/images/a.png" becomes "images/a.png".
                original = original.Substring(1);
            }
            else if (original == "resources/images/newwindow.gif")
            {
                // this is a special case because javascript explicitly looks for this
                // gif in a specific location
            }
            else
            {
                // This is resource logo which is not moved by RP to specified export folder
                // so we need to check the file path to move it.
                if (original.Contains(@"data\/logo.") || original.Contains(@"data/logo."))
                {
                    // The extension comes from the last dot of the whole string, so
                    // "x/data/logo.png" becomes "data/logo.png".
                    original = "data/logo" + original.Substring(original.LastIndexOf("."));
                }
                    // This is resource logo which is not moved by RP to specified export folder
                // so we need to check the file path to move it.
                else if (original.Contains(@"images\/logo.") || original.Contains(@"images/logo."))
                {
                    original = "images/logo" + original.Substring(original.LastIndexOf("."));
                }
                else if (!isPageJsFile && !string.IsNullOrEmpty(parentDirectoryPath))
                {
                    // Other relative paths are rebased under the directory of the file being
                    // served. Page JS files are left as they are.
                    original = parentDirectoryPath + original;
                }
            }

            var resourcePrefix = prototypeToShow.S3ResourcePrefix;
            string pageId = null;
            // The first folder name, when there is one, is the manifest key. A hit in the diff-gen
            // manifest switches the prefix to that other prototype's.
            string fileName = ExtractFileNameFromPath(original!); 
            if (genManifest is not null && fileName is not null && genManifest.PageNameToProtoId.ContainsKey(fileName))
            {
                var existingPageID = genManifest.PageNameToProtoId[fileName];
                resourcePrefix = GetS3PrefixForProtoID(existingPageID);
            }

            // Under bundle generation the page id derived from that folder name is sent as a
            // pageId query parameter.
            if (GenFunctions.UseBundleGen(prototypeToShow) && filenameToPageId is not null)
            {
                pageId = filenameToPageId(fileName).ToString();
            }

            // The path is resolved and lower-cased together with the prefix: "P/a/../B.png" with
            // prefix "X" becomes "x/p/b.png".
            var resourcePath = $"{resourcePrefix}/{ResolvePath(original)}".ToLowerInvariant();
            return GetHostedUrl(shortcutKey.Shortcut, urlType, resourcePath, pageId, forceSameOrigin: forceSameOrigin);
        }

        private string GetCloudFrontResourceUrl(ShortcutKey shortcutKey, Prototype prototypeToShow, string original)
        {
            // The resources-dir part is removed, because the versioned /gsr/ route locates the
            // resources itself.
            var resourcePath = Regex.Replace(original, RESOURCES_DIR_REGEX, "");
            return GetHostedUrl(shortcutKey.Shortcut, ProcessedUrlType.StaticResource, resourcePath, null, prototypeToShow.ResourceDirVersion);
        }

        private string GetHostedUrl(string shortcut, ProcessedUrlType urlType, string resourcePath, string pageId = null, string resourceDirVersion = null, bool forceSameOrigin = false)
        {
            var baseUrl = "";
            // forceSameOrigin uses this request's scheme and host; otherwise the project resource
            // CDN base is used.
            var urlResolvedByNode = forceSameOrigin ? $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}" : _Current.ProjectResxCdnBaseUrl;

            switch (urlType)
            {
                // Path shapes are /gsc/{shortcut}/{path}, /gsr/{version}/{path} and /{path}. Any
                // other urlType leaves baseUrl empty.
                case ProcessedUrlType.PublicEdgeCached:
                    baseUrl = HttpContext.NormalizeUrl($"{urlResolvedByNode}/gsc/{shortcut}/{resourcePath}");
                    break;
                case ProcessedUrlType.StaticResource:
                    baseUrl = HttpContext.NormalizeUrl($"{urlResolvedByNode}/gsr/{resourceDirVersion}/{resourcePath}");
                    break;
                case ProcessedUrlType.AppStaticResource:
                    baseUrl = urlResolvedByNode + "/" + resourcePath;
                    baseUrl = HttpContext.NormalizeUrl(baseUrl);
                    break;
            }

            if (pageId is not null)
            {
                // AddQueryString picks '?' or '&' according to whether the URL already has a
                // query.
                baseUrl = QueryHelpers.AddQueryString(baseUrl, "pageId", pageId);
            }

            return baseUrl;
        }

        private static string ResolvePath(string original)
        {
            // Splits on '/' only; empty segments and "." are kept.
            var splitPath = original.Split('/');

            var stack = new Stack<string>();
            foreach (var part in splitPath)
            {
                if (part == "..")
                {
                    // ".." pops the previous segment. On an empty stack it does nothing, so
                    // "a/b/../c" gives "a/c" and "../x" gives "x".
                    stack.TryPop(out _);
                }
                else
                {
                    // A segment that ends in a backslash loses all its backslashes. This turns
                    // escaped "a\/b" into "a/b".
                    var cleanPart = part.EndsWith("\\") ? part.Replace("\\", "") : part;
                    stack.Push(cleanPart);
                }
            }

            //reverse the stack to restore the correct path
            return string.Join("/", stack.Reverse());
        }

        private static bool IsGeneratingOnPremTeamProject(ShortcutKey shortcutKey)
        {
            // Generating means an on-prem repository shortcut whose state is still Waiting.
            return IsOnPremTeamProject(shortcutKey) && shortcutKey.GetState() == ShortcutKey.ShortcutState.Waiting;
        }

        private static bool IsOnPremTeamProject(ShortcutKey? shortcutKey)
        {
            return AxConfig.ON_PREM && shortcutKey is not null && shortcutKey.Repository is not null;
        }

        private ActionResult? VerifyShortcutExists(ShortcutKey shortcutKey, Prototype? prototype = null)
        {
            if(shortcutKey is null)
            {
                // A null shortcut is reported as not found before any state is read.
                return View("Show_NotFound");
            }

            // The state is read once, before LoadSubInstance, and the switch below uses this
            // earlier value.
            var state = shortcutKey.GetState(prototype);
            // && binds tighter than ||. The sub-instance is loaded whenever the shortcut is not
            // Ready, and also for a cloud shortcut that has a sub-instance id.
            if (state != ShortcutKey.ShortcutState.Ready || !AxConfig.ON_PREM && shortcutKey.SubInstanceId != Guid.Empty)
            {
                LoadSubInstance(shortcutKey);
            }
            // Not found when there is no target prototype, or when a single-page (on-demand)
            // prototype is not allowed on-demand by the shortcut or by its sub-instance.
            if (shortcutKey.TargetPrototype == null || shortcutKey.TargetPrototype.GenType == Prototype.GenerationType.SinglePage &&
                (!shortcutKey.AllowOndemand || !OnDemandStatusProvider.SubInstanceAllowsOnDemand(shortcutKey.SubInstanceId)))
            {
                return View("Show_NotFound");
            }

            switch (state)
            {
                case ShortcutKey.ShortcutState.NotFound:
                    return View("Show_NotFound");
                case ShortcutKey.ShortcutState.Error:
                    return View("Show_GenerationTimeout");
                case ShortcutKey.ShortcutState.Waiting:
                    return View("Show_Waiting");
                case ShortcutKey.ShortcutState.Deleted:
                    return View("Show_Deleted");
                case ShortcutKey.ShortcutState.Ready:
                    // Null tells the caller to go on and serve the shortcut; unknown states do the
                    // same.
                    return null;
                default:
                    return null;
            }
        }
        
        /// <summary>
        /// JSON counterpart of VerifyShortcutExists for the RP client; errors are returned as
        /// RpResponseObject failures rather than views.
        /// </summary>
        private ActionResult? VerifyShortcutForRp(ShortcutKey shortcutKey, List<FileType>? typesFilter = null)
        {
            if(shortcutKey is null)
            {
                return new JsonResult(new RpResponseObject(false, RpErrorTypes.ValdeRoError));
            }
            
            if (typesFilter is not null)
            {
                if (!typesFilter.Contains(shortcutKey.Type))
                {
                    return new JsonResult(new RpResponseObject(false, RpErrorTypes.ShortcutTypeMissMatch));
                }
            }

            // With no target prototype the revision falls back to 2800. A pre-RP10 client asking
            // for a file whose revision maps to RP10 or later gets FileTooNew.
            var revision = shortcutKey?.TargetPrototype?.RevisionDirNumber ?? 2800;
            if(HttpContext.IsRpBelow10Request() 
                && AxVersion.TryParseFromRevision(revision, out var appVersion) 
                && appVersion >= AxVersion.RP10)
            {
                return new JsonResult(new RpResponseObject(false, RpErrorTypes.FileTooNew));
            }
            
            var state = shortcutKey.GetState();
            if (state != ShortcutKey.ShortcutState.Ready)
            {
                LoadSubInstance(shortcutKey);
            }

            // The state is read again after LoadSubInstance, so a sub-instance that is now ready
            // passes.
            switch (shortcutKey.GetState())
            {
                case ShortcutKey.ShortcutState.NotFound:
                    return new JsonResult(new RpResponseObject(false, RpErrorTypes.ValdeRoError));
                case ShortcutKey.ShortcutState.Error:
                    return new JsonResult(new RpResponseObject(false, RpErrorTypes.ShortcutGenerationFailed));
                case ShortcutKey.ShortcutState.Waiting:
                    return new JsonResult(new RpResponseObject(false, RpErrorTypes.ShortcutStillGenerating));
                case ShortcutKey.ShortcutState.Deleted:
                    return new JsonResult(new RpResponseObject(false, RpErrorTypes.FileTooNew));     // intentionally using FileTooNew since this is not supporeted anymore
                case ShortcutKey.ShortcutState.Ready:
                    return null;
                default:
                    return null;
            }
        }

        [HttpPost]
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [Security.AuthorizeShortcutKey("ShortcutKey.Write")]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public ActionResult GetPassword(ShortcutKey shortcutKey)
        {
            var varsJs = new VarsJs();
            // The stored password is returned under the "password" key, behind the
            // ShortcutKey.Write authorization attribute.
            varsJs.Vars.Add("password", shortcutKey.Password);
            return Json(new ResponseObject<VarsJs>() { success = true, data = varsJs });
        }

        public ActionResult ShowNotSharedPage(Filesystem filesystem, ShortcutKey shortcutKey)
        {
            var linkToShare = HostUrlFunctions.GetProjectNotSharedUrl(HttpContext, filesystem, shortcutKey);

            // Check if it is an ajax request. If it is then the request is for a view and needs to redirect on the client
            if (IsJsonAttribute.IsAjaxRequest(HttpContext))
            {
                // Ajax callers get success false plus the redirect URL, for the client to navigate
                // itself.
                var responseObject = new ResponseObject
                {
                    success = false,
                    redirecturl = linkToShare
                };

                var result = new JsonpResult(responseObject);
                return result;
            }
            return Redirect(linkToShare);
        }

        public ActionResult ShowFrameUrlChangePage()
        {
            return View("Show_FrameUrlChangePage");
        }

        public ActionResult RedirectToMemberLink(string shortcut, Dictionary<string, string> parametersToAdd = null)
        {
            // The incoming query string is kept, and entries in parametersToAdd overwrite keys
            // with the same name.
            var parameters = QueryHelpers.ParseQuery(HttpContext.Request.QueryString.Value);
            if (parametersToAdd != null)
            {
                foreach (var item in parametersToAdd)
                {
                    parameters[item.Key] = item.Value;
                }
            }

            var url = "project/" + shortcut + "/show/";
            var clientUrl = HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext);
            // The client URL is combined with "project/{shortcut}/show/", for example
            // "project/abc/show/", and the merged query is added afterwards.
            var urlWithoutQueryParams = UrlUtil.Combine(clientUrl, url);
            var fullUrlToRedirect = QueryHelpers.AddQueryString(urlWithoutQueryParams, parameters);

            return Redirect(fullUrlToRedirect);
        }

        public async Task<ActionResult> Show404Page(ShortcutKey shortcutKey, string pathFor404)
        {
            if (shortcutKey != null)
            {
                // Shows the prototype with the literal "%_-404-_%" as its page path and passes the
                // missing path along; without a shortcut the not-found view is shown.
                return await Show(shortcutKey.Shortcut, "%_-404-_%", pathFor404, shortcutKey, false);
            }

            return View("Show_NotFound");
        }
    }
}
