/*
 * Serves a shortcut's expo pages and reads prototype page content from S3, either as standalone
 * processed objects in the content bucket or as byte ranges inside a per-page bundle. ShowExpo
 * checks the shortcut and canonicalises the root request, sends plugin, resource and user-content
 * paths to their own handlers, and otherwise reads the file from the web root's ExpoResources
 * folder, injects scripts, meta tags and static assets into pages, and rewrites their URLs. For
 * bundles, a bundle info object maps relative paths to an offset and length in one data object.
 * Both are fetched through the CloudFront cache when that is enabled, falling back to direct reads
 * on failure. For on-demand single-page prototypes, missing bundle info can launch generation and
 * then poll for it, or yield a loading page.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Amazon.S3;
using ValdeRo.Config;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Constants;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Utility;
using zalledor.Services;
using zalledor.Utils;
using zalledor.ViewHelpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        private async Task<ActionResult> ShowExpo(
            string shortcut,
            string path,
            ShortcutKey shortcutKey,
            string invalidPathFor404 = null
        )
        {
            var session = _DbSessionManager.Current();
            Prototype prototypeToShow = null;

            // A non-null result ends the request right here; null means the shortcut exists and
            // TargetPrototype can be used.
            var result = VerifyShortcutExists(shortcutKey);
            if (result != null)
            {
                return result;
            }

            prototypeToShow = shortcutKey.TargetPrototype;

            // An empty path is a request for the shortcut root, which is canonicalised before it
            // falls back to start.html.
            if (string.IsNullOrEmpty(path))
            {
                if (shortcutKey.IsUserOnly && !IsCloudMode(Request, true))
                {
                    return RedirectToMemberLink(shortcutKey.Shortcut);
                }

                var requestUrl = new Uri(HttpContext.Request.GetDisplayUrl()).AbsolutePath;
                // The root must end with '/', so that relative links in the served page resolve
                // beneath the shortcut. For example, "/abc?x=1" redirects to "~/abc/?x=1".
                if (requestUrl.Trim().Last() != '/')
                {
                    var redirectUrl = "~/" + shortcut + "/";
                    if (Request.QueryString.Value != null)
                        redirectUrl += Request.QueryString.Value;
                    return new RedirectResult(redirectUrl);
                }

                // The access-code gate is checked only on this root request, before start.html is
                // chosen.
                var accessCodeRedirectUrl = GetAccessCodeRedirectUrl(shortcutKey);
                if (!string.IsNullOrEmpty(accessCodeRedirectUrl))
                {
                    return new RedirectResult(accessCodeRedirectUrl);
                }

                path = "start.html";
            }

            //Disable compression, Bypass the response if can do redirectproxy
            var disableCompress = ViewData["DisableCompress"];
            ViewData["DisableCompress"] = true;
            // DoRedirect reports whether it proxied the response itself and may return a
            // user-content path. Proxying is not expected on this route, so a true result throws.
            var (proxied, userContentPath) = await _RedirectUtil.DoRedirect(HttpContext, shortcutKey, path, session);
            if (proxied)
            {
                throw new InvalidOperationException("Unexpected use of redirect-proxy");
            }

            // Existing authentication is checked only for the start page; other expo files skip
            // it.
            if (path.Equals("start.html", StringComparison.OrdinalIgnoreCase))
            {
                var result2 = await CheckExistingAuth(shortcutKey);
                if (result2 != null) return result2;
            }

            ViewData["DisableCompress"] = disableCompress;

            // Routing order matters here: plugin paths go first. Resource paths are honoured only
            // on-prem or when the prototype has a resource dir version, then user content, and
            // only after that the expo file.
            if (Regex.IsMatch(path, PLUGINS_DIR_REGEX))
            {
                return await ServeResourceLocally(shortcutKey, path);
            }

            if (AxConfig.ON_PREM || prototypeToShow.ResourceDirVersion != null)
            {
                if (Regex.IsMatch(path, RESOURCES_DIR_REGEX))
                {
                    return await HandleExpoResourcePath(shortcut, shortcutKey, path);
                }
            }

            if (!string.IsNullOrEmpty(userContentPath))
            {
                return await HandleUserExpoContentPath(shortcutKey, userContentPath);
            }

            //Detect the pretty url request
            var currProtoPkgInfo =
                PrototypePackageInfo.GetFromPrettyUrlAndShortcutForProto(path, shortcutKey, prototypeToShow, session);
            // No page matches this path as a pretty URL. If the path is a dot-less folder form
            // whose slash-less version is a page, the request is redirected to the slash-less URL.
            if (currProtoPkgInfo == null)
            {
                if (path[path.Length - 1] == '/' && !path.Contains("."))
                {
                    var vPath = path.Substring(0, path.Length - 1);
                    if (PrototypePackageInfo.GetFromPrettyUrlAndShortcutForProto(vPath, shortcutKey, prototypeToShow,
                            session) != null)
                    {
                        var cnt1 = path.Count(c => c == '/');
                        // Each '/' adds one "../" to climb back to the shortcut root. For example,
                        // "pages/home/" gives "../../pages/home", so /s/pages/home/ becomes
                        // /s/pages/home.
                        return new RedirectResult(string.Concat(Enumerable.Repeat("../", cnt1)) + vPath);
                    }
                }
            }

            var fileNamesToPrettyUrls = new Dictionary<string, string>();

            // parentDirPath keeps everything up to and including the last '/', e.g. "a/b/c.html"
            // gives "a/b/". It stays "" when the path has no '/' or mentions "ie6.css", and it is
            // handed to ProcessUrl with each URL.
            var parentPathIdx = path.LastIndexOf('/');
            var parentDirPath = "";
            int prettyUrlLevelCount = 0;
            if (parentPathIdx != -1 && !path.Contains("ie6.css") && prettyUrlLevelCount == 0)
            {
                parentDirPath = path.Substring(0, parentPathIdx + 1);
            }

            // A missing file or a failed read both come back as null and show the not-found view.
            var content = await GetExpoContent(path);
            if (content == null)
            {
                return View("Show_NotFound");
            }


            // Injection runs only for pretty-URL pages or paths containing ".htm", which also
            // matches ".html". Other files only get their URLs rewritten. Expo assets are added
            // before standalone assets.
            if (currProtoPkgInfo != null || path.Contains(".htm"))
            {
                content = AddJsHeader(shortcutKey, content);
                content = AddNoIndexMetaTag(content);
                content = SubstitutePrototypeIdAndProjectName(shortcut, shortcutKey.Name, content);
                if (!AxConfig.Current.EnableGoogleFonts)
                {
                    content = ReplaceGoogleFontCSS(content);
                }

                content = AddAppStaticAssets(_StaticAssetsProvider.Expo, content, shortcutKey);
                content = AddAppStaticAssets(_StaticAssetsProvider.Standalone, content, shortcutKey);
                content = AddMiniProfiler(content);
            }

            var isPageJsFile = false;
            // Every URL found in the content is passed through ProcessUrl as a public edge-cached
            // URL. The flag tells it whether this request is rendering a 404 for an invalid path.
            var processedHtml = UrlProcessor.ProcessHtml(content, x =>
                ProcessUrl(shortcutKey, prototypeToShow, parentDirPath, x, fileNamesToPrettyUrls, prettyUrlLevelCount,
                    isPageJsFile, ProcessedUrlType.PublicEdgeCached, invalidPathFor404 != null, null, null));

            // The content type comes from the requested path, not from the file that was read.
            return new ContentResult
            {
                Content = processedHtml,
                ContentType = GetContentTypeFromPath(path),
            };
        }

        /// <summary>
        /// Fetches a page whose package info is already resolved. The file name comes from that
        /// info, and when a manifest names another prototype for the page, that prototype's S3
        /// prefix is used instead.
        /// </summary>
        private async Task<string> GetContentFromS3Async(
            ShortcutKey shortcutKey,
            Prototype prototypeToShow,
            SlimPpi currProtoPkgInfo,
            GenerationManifest manifest = null
        )
        {
            var s3ResourcePrefix = prototypeToShow.S3ResourcePrefix;
            var usePageBundle = GenFunctions.UseBundleGen(prototypeToShow);

            var fileName = currProtoPkgInfo.FileName;
            if (manifest != null && manifest.PageNameToProtoId.ContainsKey(fileName))
            {
                var protoId = manifest.PageNameToProtoId[fileName];
                s3ResourcePrefix = GetS3PrefixForProtoID(protoId);
            }

            // Off-prem keys are lower case, so "Home" becomes "home.html.processed"; on-prem keeps
            // the original case.
            var path = AxConfig.ON_PREM ? fileName + ".html.processed" : fileName.ToLowerInvariant() + ".html.processed";

            string content;
            // Bundle generation stores the page inside the bundle named by its package id.
            // Otherwise the processed file is a separate object under the prefix.
            if (usePageBundle)
            {
                content = await GetSinglePageContentFile(path, s3ResourcePrefix, currProtoPkgInfo.PackageId, shortcutKey, prototypeToShow);
            }
            else
            {
                var s3Key = s3ResourcePrefix + "/" + path;
                content = await GetS3ContentBucketContentAsync(s3Key, shortcutKey, prototypeToShow);
            }

            return content;
        }



        /// <summary>
        /// Resolves content from a request path and returns it with the matching page package info.
        /// That info is null for non-HTML paths or unknown pages.
        /// </summary>
        private async Task<(string, SlimPpi)> GetContentFromS3Async(
            string path,
            ShortcutKey shortcutKey,
            Prototype prototypeToShow,
            CachedPpiBag ppiBag = null,
            GenerationManifest manifest = null
        )
        {
            var s3ResourcePrefix = prototypeToShow.S3ResourcePrefix;
            var usePageBundle = GenFunctions.UseBundleGen(prototypeToShow);

            var fileExtension = GetFileExtension(path);

            SlimPpi currProtoPkgInfo = null;
            string fileName;

            var session = _DbSessionManager.Current();

            // The bag is loaded from the database only when the caller did not pass one, so
            // callers handling several paths can share it.
            ppiBag ??= await GetPpisForProto(shortcutKey, prototypeToShow, session);
            // Any extension containing "htm" is treated as a page: "Page1.html" gives "Page1",
            // lowercased off-prem, and is looked up case-insensitively on-prem and exactly
            // otherwise. Other paths take their page name from the first folder below the
            // top-level directory.
            if (fileExtension.ToLowerInvariant().Contains("htm"))
            {
                fileName = path.Substring(0, path.LastIndexOf('.'));
                if (!AxConfig.ON_PREM)
                {
                    fileName = fileName.ToLowerInvariant();
                }

                currProtoPkgInfo = AxConfig.ON_PREM ? ppiBag.GetByFilenameIgnoreCase(fileName) : ppiBag.GetByFilename(fileName);
            }
            else
            {
                fileName = ExtractFileNameFromPath(path);
            }


            // A manifest entry for this name moves the read to the prefix of the prototype the
            // manifest maps the page to.
            if (fileName != null && manifest != null && manifest.PageNameToProtoId.ContainsKey(fileName))
            {
                var protoId = manifest.PageNameToProtoId[fileName];
                s3ResourcePrefix = GetS3PrefixForProtoID(protoId);
            }

            var s3path = GetProcessedContentPath(path, currProtoPkgInfo);

            if (usePageBundle)
            {
                // The bundle is chosen in this order: the page's own info, then the folder name's
                // info for paths outside plugins/data, then any package of a non-SinglePage
                // prototype, and finally the sitemap-only id. The returned info is still the
                // original page lookup.
                var pagePpi = currProtoPkgInfo;
                if (pagePpi == null && fileName != null && !IsExcludedPPIPath(path))
                {
                    pagePpi = AxConfig.ON_PREM ? ppiBag.GetByFilenameIgnoreCase(fileName) : ppiBag.GetByFilename(fileName);
                }

                if (pagePpi == null && prototypeToShow.GenType != Prototype.GenerationType.SinglePage)
                {
                    pagePpi = ppiBag.GetOne(); // Some pages are shared among multiple prototypes
                }


                var protoId = pagePpi?.PackageId ?? AxConstants.SITEMAP_ONLY_ID;
                var content = await GetSinglePageContentFile(s3path, s3ResourcePrefix,
                    protoId, shortcutKey, prototypeToShow
                );
                return (content, currProtoPkgInfo);
            }

            {
                // Without bundles, the processed file is read directly from the content bucket
                // under the prefix.
                var s3Key = s3ResourcePrefix + "/" + s3path;
                var content = await GetS3ContentBucketContentAsync(s3Key, shortcutKey, prototypeToShow);
                return (content, currProtoPkgInfo);
            }
        }

        private bool IsExcludedPPIPath(string path)
        {
            // This is a plain, case-sensitive prefix test on the relative path.
            return path.StartsWith("plugins") || path.StartsWith("data");
        }

        /// <summary>
        /// Reads an expo file from the web root's ExpoResources folder as text. A missing file
        /// returns null, and any exception is logged under a fresh id and also returns null.
        /// </summary>
        public async Task<string> GetExpoContent(string path)
        {
            try
            {
                path = Path.Combine("ExpoResources", path);
                var file = _HostingEnvironment.WebRootFileProvider.GetFileInfo(path);

                if (!file.Exists)
                {
                    return null;
                }

                await using var stream = file.CreateReadStream();
                using var reader = new StreamReader(stream);
                var content = await reader.ReadToEndAsync();

                return content;
            }
            catch (Exception e)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), e);
                return null;
            }
        }

        /// <summary>
        /// Finds the file's offset and length in the bundle, then reads that range. It goes through
        /// CloudFront when enabled and falls back to a direct, possibly decompressed, read.
        /// </summary>
        private async Task<string> GetSinglePageContentFile(
            string path,
            string protoResourcePrefix,
            Guid singlePageId,
            ShortcutKey shortcutKey,
            Prototype prototype)
        {
            var useDecompression = CompressionUtils.UseCompression(prototype.ResourceDirVersion);
            var fileInfo = await GetSinglePageFileInfo(path, protoResourcePrefix, singlePageId, shortcutKey, prototype);
            if (fileInfo == null)
            {
                // Handle On Demand Loading
                if (path.EndsWith(".html.processed") && prototype.GenType == Prototype.GenerationType.SinglePage)
                {
                    var loadingPageContent = await GetLoadingPageContent(protoResourcePrefix, singlePageId, shortcutKey, prototype);
                    return loadingPageContent;
                }

                throw new Exception(BUNDLE_ITEM_NOT_FOUND);
            }

            var bundleFileLocation = GenFunctions.GetSinglePageBundleDataPath(protoResourcePrefix, singlePageId);

            // The CloudFront request carries a token for the data object plus the byte range. Any
            // failure is logged and falls through to the direct read below.
            if (AxConfig.Current.UseCloudfrontPrototypeCache)
            {
                try
                {
                    var staticContentUrl = HostUrlFunctions.GetStaticContentUrl(HttpContext);
                    var url = staticContentUrl + "/gbf/" + bundleFileLocation;

                    url = HttpContext.NormalizeUrl(url);
                    url = QueryHelpers.AddQueryString(url, new Dictionary<string, string>
                    {
                        { "token", PrototypeUtil.GenerateToken(bundleFileLocation) },
                        { "offset", fileInfo.Value.Item1.ToString() },
                        { "length", fileInfo.Value.Item2.ToString() },
                        { "ondemand", (prototype.GenType == Prototype.GenerationType.SinglePage).ToString() }
                    });

                    var client = _HttpClientFactory.CreateClient();
                    var response = await client.GetAsync(url);
                    response.EnsureSuccessStatusCode();

                    var fileContent = await response.Content.ReadAsStringAsync();
                    return fileContent;
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to get single page content file from CloudFront!", ex);
                }
            }

            await using var contentStream = await GetSinglePageFileStream(fileInfo.Value, protoResourcePrefix, singlePageId, prototype);
            // Compressed bundle ranges are decompressed into memory; otherwise the range stream is
            // read as it is. Text is decoded as UTF-8 either way.
            await using var fileContentStream = useDecompression ? new MemoryStream() : (Stream)contentStream;

            if (useDecompression)
            {
                _Compressor.Decompress(contentStream, fileContentStream, false);
            }
            var reader = new StreamReader(fileContentStream, Encoding.UTF8);
            var content = await reader.ReadToEndAsync();
            reader.Dispose();

            return content;
        }

        /// <summary>
        /// Builds the page shown while on-demand generation runs. The loading page's placeholder is
        /// replaced with an availability-check URL for this shortcut and page id.
        /// </summary>
        private async Task<string> GetLoadingPageContent(string protoResourcePrefix, Guid singlePageId, ShortcutKey shortcutKey, Prototype prototype)
        {
            string loadingPageS3Path = protoResourcePrefix + "/loading.html.processed";
            Log.Info($"Get loading page for page id {singlePageId} by S3 key: {loadingPageS3Path}");

            string content = await GetS3ContentBucketContentAsync(loadingPageS3Path, shortcutKey, prototype);
            if (!string.IsNullOrEmpty(content))
            {
                Log.Info($"Replaced loading page for page id {singlePageId}");
                string unprotectedApiUrlPrefix = $"{HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext)}/prototype/isavailable/{shortcutKey.Shortcut}?pageId={singlePageId}";
                content = content.Replace("{loading_api_url}", unprotectedApiUrlPrefix);

                // No-cache is set only when a loading page was found, so browsers won't keep the
                // placeholder once the real page exists.
                SetNoCache();
            }

            return content;
        }

        private void SetNoCache()
        {
            // The three headers cover HTTP/1.1 caches, HTTP/1.0 caches and clients that honour
            // only Expires.
            Response.Headers.Append("Cache-Control", "no-cache, no-store, must-revalidate");
            Response.Headers.Append("Pragma", "no-cache");
            Response.Headers.Append("Expires", "0");
        }

        /// <summary>
        /// Returns a bundled file as raw bytes with its content type. Unlike text content, it is
        /// not decompressed, and a missing entry always throws with no loading-page fallback.
        /// </summary>
        private async Task<(MemoryStream content, string contentType)> GetSinglePageStaticFile(
            string path,
            string protoResourcePrefix,
            Guid singlePageId,
            ShortcutKey shortcutKey,
            Prototype prototype)
        {
            var fileInfo = await GetSinglePageFileInfo(path, protoResourcePrefix, singlePageId, shortcutKey, prototype);
            if (fileInfo == null)
            {
                throw new Exception(BUNDLE_ITEM_NOT_FOUND);
            }

            var content = await GetSinglePageFileStream(fileInfo.Value, protoResourcePrefix, singlePageId, prototype);
            return (content, GetContentTypeFromPath(path));
        }


        /// <summary>
        /// Reads exactly the (offset, length) range of the page's bundle data object.
        /// </summary>
        private async Task<MemoryStream> GetSinglePageFileStream((long, long) fileInfo, string protoResourcePrefix, Guid singlePageId, Prototype prototype)
        {
            var bundleFileLocation = GenFunctions.GetSinglePageBundleDataPath(protoResourcePrefix, singlePageId);

            var content = await GetBundleItemAsync(
                isInfoFile: false,
                s3key: bundleFileLocation,
                offset: fileInfo.Item1,
                length: fileInfo.Item2,
                prototype: prototype);

            return content;
        }

        /// <summary>
        /// Walks the bundle folder tree one path segment at a time, matching case-insensitively.
        /// For "images/logo.png", "images" selects a subfolder and "logo.png" a file, giving
        /// (Position, Length). A missing folder turns every later lookup into null through "?.".
        /// SingleOrDefault throws if two entries share a name that differs only by case.
        /// </summary>
        private static (long, long)? GetSinglePageFileOffsetFromFolderObj(SinglePageFolderItem rootFolder, string path)
        {
            var parts = path.Split(['\\', '/']);
            var idx = 0;
            var itemFolder = rootFolder;

            while (idx < parts.Length)
            {
                var itemName = parts[idx];
                idx++;
                if (idx == parts.Length)
                {
                    var item = itemFolder?.FileItems?.SingleOrDefault(x =>
                        x.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase));
                    return item == null ? null : (item.Position, item.Length);
                }

                itemFolder = itemFolder?.FolderItems?.SingleOrDefault(x =>
                    x.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        private async Task<(long, long)?> GetSinglePageFileInfo(
            string path,
            string protoResourcePrefix,
            Guid singlePageId,
            ShortcutKey shortcutKey,
            Prototype prototype
        )
        {
            // The header marks the response as served from bundle storage, whichever branch below
            // succeeds.
            Response.Headers["x-protostorage"] = "bundle";

            var bundledFileLocation = GenFunctions.GetS3BasePath(protoResourcePrefix, singlePageId);
            if (AxConfig.Current.UseCloudfrontPrototypeCache)
            {
                try
                {
                    // When CloudFront is enabled and answers, its position is used as-is and the
                    // bundle info is not loaded here.
                    return await _CloudfrontPrototypeCache.GetBundledFilePosition(HttpContext, shortcutKey, bundledFileLocation, path);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to get bundled file position from CloudFront!", ex);
                }
            }

            var htmlResource = path.EndsWith(".html.processed");
            // HTML entries may trigger generation without waiting for it; other files never
            // trigger generation.
            var rootFolder = await LoadSinglePageBundleInfo(protoResourcePrefix, singlePageId, shortcutKey, prototype,
                htmlResource, !htmlResource);

            // Null here tells GetSinglePageContentFile to serve the loading page instead of
            // throwing.
            if (rootFolder == null & htmlResource && prototype.GenType == Prototype.GenerationType.SinglePage)
            {
                // run without content, need to be handled later.
                return null;
            }

            return GetSinglePageFileOffsetFromFolderObj(rootFolder, path);
        }

        /// <summary>
        /// Loads and parses a page bundle's info into its folder tree. CloudFront is tried first,
        /// passing the on-demand and wait flags along with the token, and the stream loader is used
        /// when that fails.
        /// </summary>
        private async Task<SinglePageFolderItem> LoadSinglePageBundleInfo(
            string protoResourcePrefix,
            Guid singlePageId,
            ShortcutKey shortcutKey,
            Prototype prototype,
            bool shouldGenerate,
            bool waitForContent = true
        )
        {
            string fileContent = null;
            var bundleInfoKey = GenFunctions.GetSinglePageBundleInfoPath(protoResourcePrefix, singlePageId);
            if (AxConfig.Current.UseCloudfrontPrototypeCache)
            {
                try
                {
                    var staticContentUrl = HostUrlFunctions.GetStaticContentUrl(HttpContext);
                    var url = staticContentUrl + "/gbf/" + bundleInfoKey;
                    url = HttpContext.NormalizeUrl(url);
                    url = QueryHelpers.AddQueryString(url, new Dictionary<string, string> {
                        { "token", PrototypeUtil.GenerateToken(bundleInfoKey) },
                        { "ondemand", (prototype.GenType == Prototype.GenerationType.SinglePage).ToString() },
                        { "waitForContent", waitForContent.ToString() }
                    });

                    var client = _HttpClientFactory.CreateClient();
                    var response = await client.GetAsync(url);
                    response.EnsureSuccessStatusCode();

                    fileContent = await response.Content.ReadAsStringAsync();

                    if (fileContent == null & shouldGenerate && prototype.GenType == Prototype.GenerationType.SinglePage)
                    {
                        return null;
                    }

                    return GenFunctions.GetFiles(fileContent);
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to get bundle info file from CloudFront!", ex);
                }
            }

            // The stream loader may redirect, launch generation, poll or throw. A null result
            // means there is no content yet.
            await using var contentStream = await LoadSinglePageBundleInfoStream(protoResourcePrefix, singlePageId, shortcutKey, prototype, shouldGenerate, false, waitForContent);
            if (contentStream == null & shouldGenerate && prototype.GenType == Prototype.GenerationType.SinglePage)
            {
                return null;
            }

            using (var reader = new StreamReader(contentStream, Encoding.UTF8))
            {
                fileContent = await reader.ReadToEndAsync();
            }

            return GenFunctions.GetFiles(fileContent);
        }

        /// <summary>
        /// Level 2 proxies every request, and level 1 only within five minutes of the last
        /// generation. For example, with level 1 and a prototype generated three minutes ago, this
        /// returns true. On-prem never proxies.
        /// </summary>
        private static bool ShouldProxyRequests(Prototype prototype)
        {
            var genAge = DateTime.UtcNow - prototype.GenerationTimestamp;
            var isNewPublish = genAge.Value.TotalMinutes <= 5;
            return !AxConfig.ON_PREM && (AxConfig.Current.XRegionS3ProxyingLevel == 2 || (AxConfig.Current.XRegionS3ProxyingLevel == 1 && isNewPublish));
        }

        /// <summary>
        /// When the request is to be proxied and only content is wanted (no generation here), the
        /// client is redirected to the same request on the static content host, which serves it
        /// from the other region; newUrl is that address.
        /// </summary>
        private static bool TryProxyRequestToAlternateRegion(HttpContext context, bool shouldProxyRequest, bool contentOnly, out string newUrl)
        {
            newUrl = null;
            if (!shouldProxyRequest || !contentOnly)
            {
                return false;
            }

            // The redirect keeps the original path and query string and only swaps the host.
            newUrl = context.NormalizeUrl(HostUrlFunctions.GetStaticContentUrl(context) + context.Request.Path + context.Request.QueryString);
            context.Response.Redirect(newUrl);
            return true;
        }

        /// <summary>
        /// Reads the whole bundle info object from offset 0. When the request is proxied, it
        /// redirects instead of reading; when content is missing and generation is requested, it
        /// launches generation and may poll.
        /// </summary>
        private async Task<MemoryStream> LoadSinglePageBundleInfoStream(
            string protoResourcePrefix,
            Guid singlePageId,
            ShortcutKey shortcutKey,
            Prototype prototype,
            bool shouldGenerate,
            bool isProxiedRequest = false,
            bool waitForContent = true
        )
        {
            var bundleInfoKey = GenFunctions.GetSinglePageBundleInfoPath(protoResourcePrefix, singlePageId);

            MemoryStream contentStream = null;
            // A request that already arrived as proxied is never proxied again, which prevents a
            // redirect loop between regions.
            var shouldProxyRequest = !isProxiedRequest && ShouldProxyRequests(prototype);

            // The local function reassigns the captured contentStream, so the polling loop below
            // can simply call it again.
            async Task GetContentStream()
            {
                if (TryProxyRequestToAlternateRegion(HttpContext, shouldProxyRequest, !shouldGenerate, out var newUrl))
                {
                    contentStream = null;
                }
                else
                {
                    contentStream =
                        await GetBundleItemAsync(true, bundleInfoKey, 0, int.MaxValue, prototype);
                }
            }

            await GetContentStream();

            // An empty stream counts as missing, the same as null.
            var noContentFound = contentStream == null || contentStream.Length == 0;
            // While proxying, missing content returns null without launching generation here.
            if (noContentFound & shouldProxyRequest)
            {
                return null;
            }

            if (noContentFound & shouldGenerate && prototype.GenType == Prototype.GenerationType.SinglePage)
            {
                // Read-only mode blocks on-demand generation unless it is explicitly allowed.
                if (AxConfig.Current.ReadOnlyMode && !AxConfig.Current.AllowOnDemandInReadOnly)
                {
                    throw new Exception(READ_ONLY);
                }

                using var session = AxConfig.Current.HasReadDbDefined ? Db.CreateReadSession() : Db.CreateSession();
                var shortcutMapping = ShortcutMapping.GetForShortcutAndPrototype(shortcutKey, shortcutKey.TargetPrototype, session);
                var fileVersion = PrototypeUtil.GetPrototypeFileVersion(shortcutKey);

                //Extract the repositoryVersionId from filename
                int repositoryVersionId = -1;
                // The repository version id stays -1 unless the file name matches the regex. When
                // it does, the digits after the match's first twelve characters are parsed with
                // '@' removed.
                var match = Regex.Match(shortcutKey.TargetPrototype.FileName, REPO_FILENAME_REGEX);
                if (match.Success)
                {
                    repositoryVersionId = int.Parse(match.Value.Substring(12).Replace("@", ""));
                }

                // Generation is launched for this single page id only.
                await _GeneratorLauncher.Launch(shortcutKey, shortcutMapping.Id, fileVersion, false, false, true, repositoryVersionId, singlePageId: singlePageId);

                if (!waitForContent)
                {
                    return null;
                }

                // Polling uses one try per second of the timeout. For example, 30000 ms gives 30
                // tries after an initial one-second wait, about 31 seconds at most, and it stops
                // early once content appears.
                var tries = AxConfig.Current.SinglePageRequestTimeout / 1000;
                var triedTimes = 0;
                await Task.Delay(1000);
                while (triedTimes < tries && noContentFound)
                {
                    await Task.Delay(1000);
                    await GetContentStream();
                    triedTimes++;
                    noContentFound = contentStream == null || contentStream.Length == 0;
                }
            }

            // Content is still missing after proxying, generation or polling, so the request
            // fails.
            if (noContentFound)
            {
                throw new Exception($"Unable to find single page info for page id {singlePageId}");
            }

            return contentStream;
        }

        /// <summary>
        /// Returns the lowercased second path segment, but only when the path has at least three
        /// segments. For example, "files/Page 1/img.png" gives "page 1", while "files/img.png" and
        /// "img.png" give null.
        /// </summary>
        private static string ExtractFileNameFromPath(string path)
        {
            if (path.IndexOf('/') < 0)
            {
                return null;
            }
            var fileNameTemp = path.Substring(path.IndexOf('/') + 1);
            if (fileNameTemp.LastIndexOf('/') < 0)
            {
                return null;
            }
            fileNameTemp = fileNameTemp.Substring(0, fileNameTemp.IndexOf('/')).ToLowerInvariant();

            return fileNameTemp;
        }

        /// <summary>
        /// Loads the diff-generation manifest, only with diff generation enabled, a repository on
        /// the shortcut and a non-SinglePage prototype. Each of the three not-found forms below
        /// returns null, and any other error propagates.
        /// </summary>
        private async Task<GenerationManifest> GetManifestIfExists(ShortcutKey shortcutKey, Prototype prototype)
        {
            if (!AxConfig.Current.DiffGenEnabled || shortcutKey.Repository == null || prototype.GenType == Prototype.GenerationType.SinglePage)
            {
                return null;
            }

            const string manifestFilename = "generate.mf.processed";

            try
            {
                // We need to access the content bucket when working with a repository version.
                // The GenBucket doesn't get upgraded until the manifests are rescaned.
                var s3Key = prototype.S3ResourcePrefix + "/" + manifestFilename;
                var json = await GetS3ContentBucketContentAsync(s3Key, shortcutKey, prototype);
                return JsonConvert.DeserializeObject<GenerationManifest>(json);
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null; // No manifest found
                    }
                }

                throw; // Any other web exception should be rethrown
            }
            catch (AmazonS3Exception ex)
            {
                // S3 reports a missing key only through this message text, so the comparison must
                // match it exactly.
                if (ex.Message == "The specified key does not exist.")
                {
                    return null; // File not found
                }

                throw;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the prototype's resource prefix (Prototype.S3ResourcePrefix) from the first six hex
        /// digits of the id, as "ab/cd/ef/abcdef…/abcdef…".
        /// </summary>
        private string GetS3PrefixForProtoID(Guid protoId)
        {
            var protoIdN = protoId.ToString("N");
            var paddedHash = string.Format("{0}/{1}/{2}", protoIdN.Substring(0, 2), protoIdN.Substring(2, 2), protoIdN.Substring(4, 2));
            // The "N" format writes the id as 32 hex digits without hyphens, the same digits the
            // hash levels were cut from.
            return string.Format("{0}/{1:N}/{1:N}", paddedHash, protoId);
        }
    }
}
