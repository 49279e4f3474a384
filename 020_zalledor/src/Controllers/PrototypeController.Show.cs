using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using zalledor.Authentication;
using zalledor.Extensions;
using zalledor.Middleware;
using zalledor.Services;
using zalledor.Utils;
using zalledor.ViewHelpers;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Microsoft.Win32;
using Newtonsoft.Json;
using NHibernate;
using Microsoft.Extensions.Primitives;
using System.Net.Http.Json;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        [PrototypeLoad]
        [zalledor.Authentication.Authentication(zalledor.Authentication.AuthenticationRole.Viewer)]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [MiddlewareFilter(typeof(CompressionPipeline))]
        [LicenseCheck]
        public async Task<ActionResult> Show(string shortcut, string path, string invalidPathFor404 = null, ShortcutKey shortcutKey = null, bool isCustomPrototypeLogin = false)
        {
            if (shortcutKey is null) {
                return View("Show_NotFound");
            }

            ViewBag.Shortcut = shortcut;

            ViewBag.OnDemand = shortcutKey.AllowOndemand && OnDemandStatusProvider.SubInstanceAllowsOnDemand(shortcutKey.SubInstanceId);

            NHibernate.ISession session = _DbSessionManager.Current();

            path ??= string.Empty;
            if (AxConfig.ON_PREM && !string.IsNullOrEmpty(path)) {
                path = PrototypeUtil.NormalizePrototypePath(path);
            }

            if(shortcutKey is not null && ShortcutFunctions.Online(shortcutKey.Type)) {
                return View("Show_NotFound");
            }

            if (shortcutKey is not null && shortcutKey.Type == FileType.Expo) {
                return await this.ShowExpo(shortcut, path, shortcutKey, invalidPathFor404);
            }

            Prototype prototypeToShow = null;

            var result = VerifyShortcutExists(shortcutKey, null);
            if (result is not null) {
                // An on-prem team project that is still generating falls back to its last
                // completed mapping. That prototype is then verified again before use.
                if (IsGeneratingOnPremTeamProject(shortcutKey)) {
                    var lastCompletedMapping = ShortcutMapping.GetLastComplete(shortcutKey, session);
                    if (lastCompletedMapping is not null) {
                        prototypeToShow = lastCompletedMapping.Prototype;
                    }
                }
                // With no fallback prototype, the original verification result is returned as-is.
                if (prototypeToShow is null) {
                    return result;
                }

                result = VerifyShortcutExists(shortcutKey, prototypeToShow);
                if (result is not null) {
                    return result;
                }
            }

            if (prototypeToShow is null) {
                prototypeToShow = shortcutKey.TargetPrototype;
            }

            var ppiBag = await GetPpisForProto(shortcutKey, prototypeToShow, session);

            // An empty path means the project root. It can redirect to the member link, add the
            // trailing slash, or apply the access code; otherwise it falls back to start.html.
            if (string.IsNullOrEmpty(path)) {
                if (shortcutKey.IsUserOnly && !IsCloudMode(this.Request, checkReferer: true)) {
                    return RedirectToMemberLink(shortcutKey.Shortcut);
                }

                string absoluteURL = new Uri(Request.GetDisplayUrl()).AbsolutePath;
                // The trailing slash is enforced so relative links in the page resolve under the
                // shortcut folder. The query string is kept on the redirect.
                if (absoluteURL.Trim().Last() != '/') {
                    string returnUrl = "~/" + shortcut + "/";
                    if (Request.QueryString.Value != null) {
                        returnUrl += Request.QueryString.Value;
                    }

                    return new RedirectResult(returnUrl);
                }

                string accessCodeRedirectUrl = GetAccessCodeRedirectUrl(shortcutKey);
                if (!string.IsNullOrEmpty(accessCodeRedirectUrl)) {
                    return new RedirectResult(accessCodeRedirectUrl);
                }

                // Root content is served from a pretty URL only outside cloud mode and only if an
                // entry with the empty pretty URL exists; otherwise start.html is served.
                if (ppiBag.GetByPrettyUrl(path) == null || IsCloudMode(Request, checkReferer: false)) {
                    path = "start.html";
                }
            }

            // The compression flag is saved, forced on while DoRedirect runs, and restored only
            // when no redirect happened. A redirect returns an empty result with the flag left
            // set.
            object disableCompress = ViewData["DisableCompress"];
            ViewData["DisableCompress"] = true;
            (bool doRedirect, string userContentPath) = await this._RedirectUtil.DoRedirect(HttpContext, shortcutKey, path, session);
            if (doRedirect) {
                return new EmptyResult();
            }
            ViewData["DisableCompress"] = disableCompress;

            bool isPageJsFile = path.EndsWith("data.js") || path.EndsWith("axurerp_pagespecificscript.js");
            int jsFileSubfolderCount = -1;
            if (isPageJsFile) {
                // Strips the subfolder-count directory from a page script path and keeps its
                // number. With "x/<prefix>3/data.js", jsFileSubfolderCount becomes 3 and the path
                // becomes "x/data.js". If the number fails to parse, the count stays -1 and the
                // path is unchanged.
                int subfolderCountDirIdx = path.IndexOf(SUBFOLDERCOUNT_SUBDIR_PREFIX, StringComparison.OrdinalIgnoreCase);
                if (subfolderCountDirIdx != -1) {
                    try {
                        jsFileSubfolderCount = int.Parse(SUBFOLDERCOUNT_REGEX.Match(path.ToLowerInvariant()).Groups["number"].Value);
                        string pathFrontPart = path.Substring(0, subfolderCountDirIdx);
                        int secondSlashIdx = path.IndexOf('/', subfolderCountDirIdx);
                        path = pathFrontPart + path.Substring(secondSlashIdx + 1);
                    }
                    catch { }
                }
            }

            // Existing-auth checks run only for the start page, so assets and sub-pages skip them.
            if (path.Equals(@"start.html", StringComparison.OrdinalIgnoreCase)) {
                var authResult = await CheckExistingAuth(shortcutKey);
                if (authResult is not null) {
                    return authResult;
                }
            }

            var shortcutType = ShortcutType.Regular;

            // The second argument is true when a fallback prototype, not the shortcut's target, is
            // being shown.
            var cachingResult = HandleCaching(shortcutKey, prototypeToShow != shortcutKey.TargetPrototype);
            if (cachingResult is not null) {
                return cachingResult;
            }

            // Resource-directory paths are handled separately only on-prem or when the prototype
            // has a versioned resource directory.
            if (AxConfig.ON_PREM || prototypeToShow.ResourceDirVersion is not null) {
                if (Regex.IsMatch(path, RESOURCES_DIR_REGEX)) {
                    return await HandleResourcePath(shortcut, shortcutKey, prototypeToShow, path);
                }
            }

            if (!string.IsNullOrEmpty(userContentPath)) {
                return await this.HandleUserContentPath(shortcutKey, userContentPath);
            }

            GenerationManifest genManifest = await GetManifestIfExists(shortcutKey, prototypeToShow);

            // On-prem lookups ignore case; hosted lookups match the pretty URL exactly.
            SlimPpi currProtoPkgInfo = (AxConfig.ON_PREM) ? ppiBag.GetByPrettyUrlIgnoreCase(path) : ppiBag.GetByPrettyUrl(path);

            //if no content found by PrettyUrl, look for filename for Publisher Cloud HTML Pages_files/<path> and start_files/<path> style refs.
            if (currProtoPkgInfo == null && AxConfig.ON_PREM && path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) {
                string filename = path.Substring(0, path.LastIndexOf('.'));
                currProtoPkgInfo = ppiBag.GetByFilenameIgnoreCase(filename);
            }

            //If still no content found, trim trailing slash from path an try by PrettyUrl lookup
            if (currProtoPkgInfo == null && path[path.Length - 1] == '/' && !path.Contains(".")) {
                string pathStrippedTrailingSlash = path.Substring(0, path.Length - 1);
                if (ppiBag.GetByPrettyUrl(pathStrippedTrailingSlash) != null) {
                    int slashCount = path.Count(c => c == '/');
                    // Redirects "about/" to the page without the slash, with one "../" per slash.
                    // "about/" has 1 slash, so it goes to "../about", which resolves beside the
                    // current folder.
                    return new RedirectResult(string.Concat(System.Linq.Enumerable.Repeat("../", slashCount)) + pathStrippedTrailingSlash);
                }
            }

            // In 404 mode, a path with no package entry ends at the plain not-found view instead
            // of loading content.
            if (invalidPathFor404 is not null && currProtoPkgInfo is null) {
                return View("Show_NotFound");
            }

            if (_HostingEnvironment.IsTesting()) {
                return Content(string.Empty, GetContentTypeFromPath(path));
            }

            string delimitedHtml;
            try {
                if (currProtoPkgInfo is null) {
                    (delimitedHtml, currProtoPkgInfo) = await GetContentFromS3Async(path, shortcutKey, prototypeToShow, ppiBag, genManifest);
                }
                else {
                    delimitedHtml = await GetContentFromS3Async(shortcutKey, prototypeToShow, currProtoPkgInfo, genManifest);
                }

            } catch (Exception ex) {
                // Each known storage failure is logged with its own label. All except read-only
                // mode fall through to the not-found handling below.
                if (ex is Amazon.S3.AmazonS3Exception s3Exception && s3Exception.ErrorCode.Equals("NoSuchKey")) {
                    // generation has not completed yet or resource just doesn't exist
                    Log.Error("S3 NoSuchKey " + shortcutKey.Shortcut + " " + path);
                }
                else if (ex.Message == BUNDLE_ITEM_NOT_FOUND) {
                    // generated bundle listing doesn't have asked for item
                    Log.Error("BundleItemNotFound " + shortcutKey.Shortcut + " " + path);
                }
                else if (ex is HttpRequestException httpException && httpException.StatusCode != HttpStatusCode.OK) {
                    // server error occurred with S3 or reading for package zip, most likely (no longer throws for 404)
                    Log.Error($"S3 HTTP failure {httpException.StatusCode} {shortcutKey.Shortcut} {path}");
                }
                else if (ex.Message == READ_ONLY) {
                    return View("Show_Maintenance");
                }
                else {
                    Log.Error(ex);
                }

                // The custom 404 page is tried only when not already rendering one; this keeps it
                // from recursing.
                if (invalidPathFor404 is null) {
                    return await this.Show404Page(shortcutKey, path);
                }

                return View("Show_NotFound");
            }

            // Level count is the number of slashes in the page's pretty URL, and is counted only
            // when the request hit that URL exactly (case-insensitive). "section/page" gives 1, so
            // relative assets need one "../".
            int prettyUrlLevelCount = (currProtoPkgInfo is not null && currProtoPkgInfo.PrettyUrl is not null && path.ToLowerInvariant() == currProtoPkgInfo.PrettyUrl.ToLowerInvariant()) ? currProtoPkgInfo.PrettyUrl.Count(c => c == '/') : 0;
            if (invalidPathFor404 is not null) {
                //count slashes (path levels) for invalid path so we can mutate a response for invalid child page
                //as the parent page, so that relative link assets are correctly referenced.
                prettyUrlLevelCount = invalidPathFor404.Count(c => c == '/');
                // A missing child page is served with the parent's content but a 404 status. Its
                // own slash count keeps relative assets working.
                Response.StatusCode = (int)HttpStatusCode.NotFound;
            }

            // calculate the depreciated parent dir path, which is used problem cases for pages or resources.
            var lastSlashIdx = path.LastIndexOf('/');
            string parentDirPath = "";
            // Parent dir keeps the trailing slash: "files/home/data.js" gives "files/home/". It
            // stays empty for ie6.css, for paths with no slash, and once a pretty-URL level count
            // is known.
            if (lastSlashIdx != -1 && !path.Contains("ie6.css") && prettyUrlLevelCount == 0) {
                parentDirPath = path.Substring(0, lastSlashIdx + 1);
            }

            // old work files were always "_files" folder suffix
            var isAxRevisionFilesDir = prototypeToShow.RevisionDirNumber < 3090;

            Dictionary<string, string> fileNamesToPrettyUrls = new Dictionary<string, string>();
            foreach (SlimPpi ppi in ppiBag.GetAllWithFilenameAndPrettyUrl()) {
                var prettyUrl = ppi.PrettyUrl;
                if (prettyUrl == "%_-404-_%") {
                    prettyUrl = WebUtility.UrlEncode(ppi.PrettyUrl);
                }
                // Keys are lowercased, so file names that differ only in case share one entry,
                // and the last one wins.
                fileNamesToPrettyUrls[ppi.FileName.ToLowerInvariant()] = "./" + prettyUrl;

                // The Referer is parsed as an absolute URI; a relative or malformed value throws
                // here.
                var refererHeader = this.Request.Headers.ContainsKey(HeaderNames.Referer) ? new Uri((string)this.Request.Headers[HeaderNames.Referer]).OriginalString : null;

                // Forward Fixing Logic:
                // Re-calculates parent dir paths (and the level up count) for problem Javascript cases
                // due to pre-generated static JS files not having self-pretty url info at time of generation.
                if (isPageJsFile) {
                    // if NOT an external HTML page relative link
                    if(string.IsNullOrEmpty(refererHeader) || !refererHeader.ToString().Contains(".htm")) {
                        // old project page files are in "_files" folders as flat siblings
                        if ((isAxRevisionFilesDir && parentDirPath.ToLowerInvariant() == ppi.FileName.ToLowerInvariant() + "_files/") ||
                            // new project page files follow the pretty-url dir path and wrapped in a "files" folder
                            (!isAxRevisionFilesDir && parentDirPath.ToLowerInvariant() == "files/" + ppi.FileName.ToLowerInvariant() + "/")) {
                            prettyUrlLevelCount = ppi.PrettyUrl.Count(c => c == '/');
                        }
                    }
                }
            }
            // A subfolder count taken from the request path overrides every level count worked out
            // above, including the Forward Fixing result.
            if(isPageJsFile && jsFileSubfolderCount != -1) {
                prettyUrlLevelCount = jsFileSubfolderCount;
            }

            if ((currProtoPkgInfo != null) || (path.Contains(".htm"))) {

                // User-only prototypes are sent to the member link, to the matching page when the
                // file name matches; this is skipped in cloud mode.
                if (shortcutKey is not null && shortcutKey.IsUserOnly && !IsCloudMode(Request, checkReferer: true)) {
                    if (currProtoPkgInfo is not null) {
                        // User only prototypes are managers only, route the user to the corresponding page on the project page
                        var pages = await _PrototypeService.GetPages(shortcutKey);
                        var page = pages.FirstOrDefault(p => p.OriginalId == currProtoPkgInfo.PackageId);
                        if (page is not null) {
                            var op = new Dictionary<string, string>() {
                                {"id", page.Id }
                            };
                            return RedirectToMemberLink(shortcutKey.Shortcut, op);
                        }
                    }

                    return RedirectToMemberLink(shortcutKey.Shortcut);
                }

                string queryOnPage = (HttpContext.Request.QueryString.Value ?? String.Empty);
                bool isQuerySupportPrototype = (shortcutKey != null) && shortcutKey.IsQuerySupportPrototype();
                if (!string.IsNullOrEmpty(queryOnPage) && !isQuerySupportPrototype && !IsCloudMode(Request, checkReferer: false)) {
                    string returnUrl = HttpContext.NormalizeUrl(this.Request.GetDisplayUrl());
                    // Prototypes without query support get the query moved into the fragment with
                    // a permanent redirect. "/abc/page?x=1" becomes "/abc/page#x=1"; only the
                    // first '?' is replaced.
                    int idx = returnUrl.IndexOf("?");
                    if (idx >= 0) {
                        StringBuilder sb = new StringBuilder(returnUrl);
                        sb[idx] = '#';
                        returnUrl = sb.ToString();
                    }

                    return new RedirectResult(returnUrl, true);
                }

                // Header scripts, fonts and the noindex tag are added only for HTML responses or
                // package pages.
                delimitedHtml = AddJsHeader(shortcutKey, delimitedHtml);
                delimitedHtml = AddEmojiFonts(delimitedHtml);
                delimitedHtml = AddNoIndexMetaTag(delimitedHtml);
                delimitedHtml = SubstitutePrototypeIdAndProjectName(shortcut, shortcutKey.Name, delimitedHtml);

                if(AxConfig.Current.EnableGoogleFonts == false) {
                    delimitedHtml = ReplaceGoogleFontCSS(delimitedHtml);
                }
            }

            // The external-link pop-up is added only for hosted, non-sub-instance prototypes with
            // no password and a package entry, and only when the banner is not disabled.
            if (string.IsNullOrEmpty(shortcutKey.Password) && (currProtoPkgInfo != null) && !_Current.IsPhishingBannerDisabled() && !HostUrlFunctions.IsSubInstance(HttpContext) && !AxConfig.ON_PREM) {
                delimitedHtml = AddExternalLinkPopUpJs(delimitedHtml);
            }

            // Insecure iframes are rewritten only when the request itself is HTTPS, ignoring
            // forwarded headers.
            if(!AxConfig.ON_PREM && Request.IsSecure(checkXforwarded: false)) {
                delimitedHtml = ProcessInsecureIframes(delimitedHtml, currProtoPkgInfo);
            }

            delimitedHtml = ProcessPlugins(delimitedHtml, currProtoPkgInfo, isAxRevisionFilesDir, shortcutType);

            delimitedHtml = ProcessTitleAndMetaDescription(delimitedHtml, currProtoPkgInfo);

            // App static assets and the profiler go only into a start.html that has no package
            // entry.
            if (path == "start.html" && currProtoPkgInfo == null) {
                if (UseExpo(prototypeToShow)) {
                    delimitedHtml = AddAppStaticAssets(_StaticAssetsProvider.Expo, delimitedHtml, shortcutKey);
                }
                if(UseStandalone(prototypeToShow)) {
                    delimitedHtml = AddAppStaticAssets(_StaticAssetsProvider.Standalone, delimitedHtml, shortcutKey);
                }
                delimitedHtml = AddMiniProfiler(delimitedHtml);
            }


            // Sharing metadata is limited to prototypes that have no password and are not
            // user-only.
            bool canShowPageMetadata = string.IsNullOrEmpty(shortcutKey.Password) && !shortcutKey.IsUserOnly;

            if(canShowPageMetadata && path.Contains(".htm")) {
                delimitedHtml = await this.AddPageMetadata(delimitedHtml, currProtoPkgInfo, shortcutKey);
            }

            //substitute URLs to final form: pages, scripts and styles stay relative to this page, images and
            //other static files go to gsc/ (this page cannot serve them)
            string retVal = UrlProcessor.ProcessHtml(delimitedHtml, x => ProcessUrl(shortcutKey, prototypeToShow, parentDirPath, x, fileNamesToPrettyUrls,
                prettyUrlLevelCount, isPageJsFile, ProcessedUrlType.PublicEdgeCached, invalidPathFor404 != null, genManifest, null));

            // adjust for secure url substitution for webfonts, and css data-uri (embedded) fonts
            if (currProtoPkgInfo != null && !SkipSecureWebfonts(prototypeToShow)) {
                retVal = SecuresCssAndWebFonts(retVal);
            }

            return Content(retVal, GetContentTypeFromPath(path));

            // Rewrites each URL found in the HTML, using the level count, parent dir and
            // file-layout flag captured above. The checks run in order, and the first pass-through
            // wins.
            string AddPreviewModePathToPrettyUrl(string path) {
                // Page scripts are returned untouched because their own paths were already
                // adjusted by the subfolder-count logic.
                if (isPageJsFile) {
                    return path;
                }

                if (path.StartsWith("$$_")) {
                    return path;
                }

                if (path.StartsWith("_quaratia_box_")) {
                    // this is a A_PIE embed download URL, that is handled by the data router, so just let it through
                    return path;
                }

                if (path.StartsWith("data:")) {
                    return path;
                }

                if (path.StartsWith("https://wirewax-vpaid")) {
                    // Wirewax - VPAID interaction plugin bypass
                    return path;
                }

                if (path.Contains("data.js")) {
                    // data.js can be requested outside of a page request if user clicks browser Back button to page after a
                    // non-prototype shortcut was clicked, whereby back URL it becomes a data.js of a preview page instead of a regular original shortcut URL request,
                    // that's why we rewrite it to prepend PreviewMode.
                    // Only other scenario to reference data.js is when page request occurs and data.js is requested,
                    // and we can take the opportunity there to add the preview mode path to the data.js "self-ref" container path.
                    if (path.StartsWith("~")) {
                        return path;
                    }

                    // subfolder count was broke with leading dots for expo, but expo pages can't have subfolder pages, so manually set it
                    if(shortcutKey.Type == FileType.Expo) {
                        return path;
                    }

                    var folderPathDataJs = GetFolderPathFromDataJsPath(path, isAxRevisionFilesDir);
                    var folderDepthDataJs = PrototypeUtil.GetPathDepth(folderPathDataJs);
                    // A data.js with no folder depth needs no climb.
                    if (folderDepthDataJs <= 0) {
                        return path;
                    }
                    // Climbs out one "files" folder per folder level. At depth 2, a new-style
                    // project turns "data.js" into "./../files/../files/data.js"; old projects use
                    // "_files/" instead.
                    return Enumerable.Range(1, folderDepthDataJs.Value).Aggregate("./", (s1, s2) => s1 + "../" + (isAxRevisionFilesDir ? "_files/" : "files/")) + path;
                }

                if (path.EndsWith("resources/reload.js") || (parentDirPath + "resources/reload.js" == path)) {
                    var folderPathReloadJs = HostUrlFunctions.BuildPrototypeBaseHref(HttpContext, shortcut);
                    return folderPathReloadJs.Substring(HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext).Length) + "resources/reload.js";
                }

                bool isResourceRequestPath = PrototypeUtil.IsResourceRequestPath(path, isAxRevisionFilesDir);

                // if root page request is missing trailing slash and resource path begins with "_files"/"files", this will prepend
                // ./$Preview/ to path to resolve with preceding slash, effectively a root relative reference.
                if ((prettyUrlLevelCount == 0) && isResourceRequestPath) {
                    // Old projects match any "_files" prefix, while new ones need "files/". At
                    // root level these resource paths are prefixed with "./{shortcut}/".
                    // Custom-theme main.theme.css is the exception and is left as-is.
                    if (path.IndexOf(((isAxRevisionFilesDir) ? "_files" : "files/"), StringComparison.Ordinal) == 0) {
                        if (path.EndsWith("main.theme.css") && PrototypeUtil.IsUsingCustomTheme(shortcutKey.GetPrototype())) {
                            return path;
                        }
                        path = $"./{shortcutKey.Shortcut}/" + path;
                    }
                }

                if (path.StartsWith("data:")) {
                    return path;
                }

                //don't parse value attribute of iframe plugin or message.inserthtml
                // iframe plugin value=<src>
                // message.inserthtml="foo"
                if (path.Contains("src=\"") || path.Contains("IFRAME_PRETTY_URL_CONTENT&quot;") || path.Contains("value=\"&quot;") || path.Contains("message.inserthtml=\"")) {
                    return path;
                }

                var protoType = PrototypeUtil.GetPrototypeType(shortcutKey.Type, false, prototypeToShow);

                if (isResourceRequestPath) {

                    //fix the case when support files are referenced with slash dot dot slash outside relative folder dir of url path e.g. /./../images
                    if ((prettyUrlLevelCount > 0) && path.StartsWith("./")) {
                        // At nested levels a leading "./" is dropped first, so the climb prefix is
                        // not joined to it.
                        path = path.Substring(2);
                    }

                    if ((prettyUrlLevelCount > 0) && !path.StartsWith(@"../")) {
                        // Prefixes one "../" per pretty-URL level, unless the path already climbs.
                        // At level 2, "images/a.png" becomes "../../images/a.png".
                        path = Enumerable.Repeat("../", prettyUrlLevelCount).Aggregate("", (acc, eli) => acc + eli) + path;
                    }

                } else if (string.IsNullOrEmpty(Path.GetExtension(path))) {
                    // An extensionless non-resource link is treated as a pretty-URL folder and
                    // pointed at the prototype's file-system entry one level up:
                    // "../{path}/{entry}".
                    path = $"../{path}/{PrototypeUtil.GetFileSystemEntryName(protoType)}";
                }

                // upward directory levels pf "../" recalculation for HTML page requests
                if (path.Contains(".html") || path.Contains(".htm") || path.Contains(".aspx") || path.Contains(".php") || path.Contains(".pdf")) {
                    // Page-type links get the same level climb. At root level they get "./" so
                    // they stay relative.
                    if (prettyUrlLevelCount > 0) {
                        path = Enumerable.Repeat("../", prettyUrlLevelCount).Aggregate("", (acc, eli) => acc + eli) + path;
                    }
                    else {
                        path = "./" + path;
                    }
                }

                //image map support
                if (path.EndsWith("_usemap", StringComparison.OrdinalIgnoreCase)) {
                    Log.Info("_usemap() request detected {0}", path);
                    // Takes the text after the first '#' or '?', then keeps the part before the
                    // first comma as the map name. "p.html#map1,x_usemap" becomes "#map1".
                    var commaContainingHalves = path.Split('#', '?')[1];
                    if (commaContainingHalves != null) {
                        Log.Info("parsed suffix part {0}", commaContainingHalves);
                        var mapName = commaContainingHalves.Split(',')[0];
                        if (!string.IsNullOrEmpty(mapName)) {
                            Log.Info("usemap map name is:{0}", mapName);
                            path = "#" + mapName;
                        }
                    }
                }

                return path;
            }
        }

        /// <summary>
        /// The folders a data.js path holds besides the page's own files folder: the folders
        /// before an old "{page}_files" folder, or those between "files/" and the page folder in
        /// new projects. "files/a/b/page_1/data.js" gives "a/b"; "files/page_1/data.js" and
        /// "page_1_files/data.js" give "".
        /// </summary>
        private static string GetFolderPathFromDataJsPath(string path, bool isAxRevisionFilesDir) {
            var folders = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(part => part != "." && part != "..").SkipLast(1).ToList();
            if (isAxRevisionFilesDir) {
                var filesIndex = folders.FindIndex(part => part.EndsWith("_files", StringComparison.OrdinalIgnoreCase));
                return string.Join("/", filesIndex < 0 ? folders : folders.Take(filesIndex));
            }
            var newFilesIndex = folders.FindIndex(part => part.Equals("files", StringComparison.OrdinalIgnoreCase));
            return string.Join("/", folders.Skip(newFilesIndex + 1).SkipLast(1));
        }

        /// <summary>
        /// Returns a URL to redirect to when the access-code query needs to be added, corrected or
        /// removed; returns null otherwise.
        /// </summary>
        private String GetAccessCodeRedirectUrl(ShortcutKey shortcutKey) {
            // don't use accessmode with cloud mode swap
            if(IsCloudMode(Request, checkReferer: true)) {
                return null;
            }

            bool accessCodeRequestQueryExists = Request.Query.TryGetValue("code", out StringValues accessCodeValue);

            String currentUrl = HttpContext.NormalizeUrl(Request.GetDisplayUrl());

            if(shortcutKey.AccessCodeEnabled()) {
                string shortcutHashedPasswordShort = shortcutKey.GetHashedPasswordShort();
                // The code parameter must equal the shortcut's short password hash exactly. A
                // missing or different value counts as incorrect.
                bool incorrectUrlCode = !accessCodeRequestQueryExists || !accessCodeValue.Equals(shortcutHashedPasswordShort);

                if (incorrectUrlCode) {
                    // if a member, bypass code url usage
                    Guid? currentUserId = GetCurrentUserId(shortcutKey);
                    // Members with access, or viewers with valid viewer authentication, get the
                    // right code put in the URL. Anyone else gets no redirect here and is handled
                    // further on.
                    bool canAccess = currentUserId != null && ViewerAuthentication.IsUserHasAccess(currentUserId.Value, shortcutKey, HttpContext);

                    if (!canAccess) {
                        var viewerAuth = new ViewerAuthentication(HttpContext, shortcutKey);
                        canAccess = viewerAuth.Valid;
                    }

                    if(canAccess) {
                        // An existing wrong code is replaced in place by text match; otherwise the
                        // code is appended as a new query item.
                        string redirectUrl =
                            (accessCodeRequestQueryExists)
                            ? currentUrl.Replace($"code={accessCodeValue}", $"code={shortcutHashedPasswordShort}")
                            : QueryHelpers.AddQueryString(currentUrl, "code", shortcutHashedPasswordShort);

                        return redirectUrl;
                    }
                }
            }
            // remove stale code parameter, for members, or UseCode disabled
            else if (accessCodeRequestQueryExists) {
                var currentUri = new Uri(currentUrl);
                currentUri = currentUri.DropQueryItem("code");
                return currentUri.PathAndQuery;
            }
            

            return null;
        }

        private async Task<string> AddPageMetadata(string htmlContent, SlimPpi ppi, ShortcutKey shortcutKey) {

            htmlContent = AddFavIcon(htmlContent);

            var pageUrl = HttpContext.NormalizeUrl(this.Request.GetDisplayUrl());
            var ogMeta = await this._PageMetadata.GetOpenGraphMetadata(shortcutKey, pageUrl, ppi?.PackageId);
            if (ogMeta is null) {
                return htmlContent;
            }

            var openGraphMarkup = ogMeta.ToHtmlString();

            // Open Graph markup and the oEmbed link share one insertion point. The oEmbed link
            // goes right after the Open Graph markup, shifted by its length.
            var insertIndex = GetIndexToInsertJsHeader(htmlContent);
            htmlContent = htmlContent.Insert(insertIndex, openGraphMarkup);

            var oEmbedPlatformBaseUrl =
                $"{HostUrlFunctions.GetAxShareHostSecureUrlForSubInstance(HttpContext)}/oembed";
            var oEmbedHref = QueryHelpers.AddQueryString(oEmbedPlatformBaseUrl, "url", pageUrl);

            var oEmbedMarkup =
                $"<link rel=\"alternate\" type=\"application/json+oembed\" href=\"{oEmbedHref}\" title=\"oEmbed\" />";

            return htmlContent.Insert(insertIndex + openGraphMarkup.Length, oEmbedMarkup);
        }

        private string AddFavIcon(string htmlContent) {
            // Existing icon links are removed before one icon for the host's favicon.ico is added.
            // Only the single-quoted forms listed are matched.
            htmlContent = RemoveHtmlInlineTags(htmlContent, new[] { "<link rel='icon'", "<link rel='alternate icon'" });
            var favIconUrl = UrlUtil.Combine(HostUrlFunctions.GetCurrentAxShareClientUrl(HttpContext), "favicon.ico");
            var favIconImg = $"<link rel=\"icon\" href=\"{favIconUrl}\">";

            var insertIndex = GetIndexToInsertJsHeader(htmlContent);

            return htmlContent.Insert(insertIndex, favIconImg);
        }

        private static string RemoveHtmlInlineTags(string htmlContent, IEnumerable<string> tagsToRemove) {
            foreach (var tagToRemove in tagsToRemove) {
                // Starts at 1 to enter the loop. When no match is found, continue re-tests the
                // condition and ends the loop. A tag with no closing '>' also stops the loop for
                // that tag.
                int idx = 1;
                while (idx >= 0) {
                    idx = htmlContent.IndexOf(tagToRemove, StringComparison.OrdinalIgnoreCase);
                    if (idx < 0) {
                        continue;
                    }

                    var closeBraceIdx = htmlContent.IndexOf('>', idx);
                    if (closeBraceIdx < 0) {
                        break;
                    }

                    htmlContent =
                        htmlContent.Substring(0, idx)
                        + htmlContent.Substring(closeBraceIdx + 1);
                }
            }

            return htmlContent;
        }

        private static bool SkipSecureWebfonts(Prototype prototypeToShow) {
            // Prototypes with no generation timestamp always skip secure fonts. Others skip only
            // when the setting is on and they were generated after LAST_SECURE_WEBFONT_DATE.
            return prototypeToShow.GenerationTimestamp == null ||
                       (AxConfig.Current.SkipSecureWebfonts && prototypeToShow.GenerationTimestamp > LAST_SECURE_WEBFONT_DATE);
        }

        private static String SubstitutePrototypeIdAndProjectName(String shortcut, String name, String delimitedHtml) {            
            // The script goes before the last </body>; without one, nothing is inserted. Shortcut
            // and name are JavaScript-encoded because they are placed inside quoted strings.
            int insertChangeProjShortcut = delimitedHtml.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
            if (insertChangeProjShortcut >= 0) {
                string insert = $@"<script type='text/javascript'>
                    (function() {{
                        if ($quaratia && $quaratia.loadDocument) {{
                            window.parent.postMessage(""isQuaratiaPrototype"", ""*"");
                            var origLoadDocument = $quaratia.loadDocument;
                            $quaratia.loadDocument = function(doc) {{
                                doc.configuration.prototypeId = '{JavaScriptEncoder.Default.Encode(shortcut)}';
                                doc.configuration.projectName = '{JavaScriptEncoder.Default.Encode(name)}';
                                origLoadDocument(doc);
                            }};
                        }}
                    }})();
                </script>";
                delimitedHtml = delimitedHtml.Insert(insertChangeProjShortcut, insert);
            }

            /**
             * NOTE:  The prototype data js may change the SHORTCUT values back to project values
             * In new system, the SHORTCUT value comes from the actual prototype server once it is generated so it will
             * always be prototypeUrl/shortcut/svcs/ which is precisely why we can correct it in the file here
             * */
            return delimitedHtml.Replace("window.SHORTCUT = configuration.prototypeId;",
                "window.SHORTCUT = '" + shortcut + "';");
        }
    }
}
