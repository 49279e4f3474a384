using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Middleware;
using zalledor.Security;
using zalledor.Services;
using zalledor.Utils;
using zalledor.ViewHelpers;
using HtmlAgilityPack;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace zalledor.Controllers
{
    public partial class PrototypeController : JsonpController
    {
        private async Task GenerateBundleZip(ShortcutKey shortcutKey, ZipCreator zipCreator)
        {
            if (shortcutKey.TargetPrototype.GenType == Prototype.GenerationType.SinglePage)
            {
                switch (shortcutKey.TargetPrototype.SinglePageGenProgress)
                {
                    case Prototype.SinglePageGenerationProgress.MetadataOnly:
                    case Prototype.SinglePageGenerationProgress.PartiallyGenerated:
                        {
                            if (AxConfig.Current.ReadOnlyMode)
                            {
                                return; // do not generate single page if inside a ReadOnlyMode gateway server
                            }
                            ISession session = _DbSessionManager.Current();
                            ShortcutMapping mapping = ShortcutMapping.GetForShortcutAndPrototype(shortcutKey, shortcutKey.TargetPrototype, session);
                            int currPrototypeRevisionDirNumber = PrototypeUtil.GetPrototypeFileVersion(shortcutKey);
                            int backupLatestSinglePageRevNum = -1;
                            Match match = Regex.Match(shortcutKey.TargetPrototype.FileName, REPO_FILENAME_REGEX);
                            if (match.Success)
                            {
                                backupLatestSinglePageRevNum = int.Parse(match.Value.Substring(12).Replace("@", ""));
                            }
                            await _GeneratorLauncher.Launch(shortcutKey, mapping.Id, currPrototypeRevisionDirNumber, false, false, true, backupLatestSinglePageRevNum, forceFullRegen: true);
                            await PollForSinglePageGenCompletion(shortcutKey, session);
                            break;
                        }
                    case Prototype.SinglePageGenerationProgress.NotStarted:
                        await PollForSinglePageGenCompletion(shortcutKey, _DbSessionManager.Current());
                        break;
                }
            }

            if (await zipCreator.ZipExistsOrForwardRequest())
                return; // the zip file already exists

            IEnumerable<PrototypePackageInfo> currentPpis = PrototypePackageInfo.GetFromShortcutForCurrProto(shortcutKey, _DbSessionManager.Current()).Where(ppi => ppi.FileName != null);
            _DbSessionManager.Cleanup();
            var fileDictionary = await EnumerateBundleItems(shortcutKey, shortcutKey.TargetPrototype, currentPpis);
            
            await zipCreator.CreateBundleGenZipAsync(fileDictionary);
        }

        private static async Task PollForSinglePageGenCompletion(ShortcutKey shortcut, ISession session)
        {
            int timePassed = 0;
            while (shortcut.TargetPrototype.SinglePageGenProgress != Prototype.SinglePageGenerationProgress.FullyGenerated
                && shortcut.GetState() != ShortcutKey.ShortcutState.Deleted
                && timePassed < 600000)
            {
                await Task.Delay(10000);
                timePassed += 10000;
                session.Refresh(shortcut);
            }
        }

        private async Task<Dictionary<string, (string, long, long)>> EnumerateBundleItems(ShortcutKey shortcutKey, Prototype prototype, IEnumerable<PrototypePackageInfo> latestPpi)
        {
            var fileDictionary = new Dictionary<string, (string, long, long)>();
            var offsets = new List<(SinglePageFolderItem, Guid)>();
            foreach (PrototypePackageInfo ppi in latestPpi)
            {
                var siteFolderInfo = await LoadSinglePageBundleInfo(prototype.S3ResourcePrefix, ppi.PackageId, shortcutKey, prototype, shouldGenerate: false);
                offsets.Add((siteFolderInfo, ppi.PackageId));
            }
            foreach (var offset in offsets)
            {
                var filePositions = new List<(string, (long, long))>();
                GenFunctions.GetFilePositions(offset.Item1, "", filePositions);

                foreach (var filePosition in filePositions)
                {
                    if (!fileDictionary.ContainsKey(filePosition.Item1))
                    {
                        fileDictionary[filePosition.Item1] = (GenFunctions.GetS3BasePath(prototype, offset.Item2), filePosition.Item2.Item1, filePosition.Item2.Item2);
                    }
                }
            }
            return fileDictionary;
        }

        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [IsPhysicalFileDownload]
        [LicenseCheck]
        public async Task<ActionResult> DownloadZipFile(string shortcut, ShortcutKey shortcutKey, bool useZipToCompress)
        {
            var evaluation = VerifyShortcutExists(shortcutKey);
            if (evaluation != null)
            {
                return evaluation;
            }
            
            if (!AxConfig.ON_PREM)
            {
                return View("Show_NotFound");
            }

            var zipCreator = new ZipCreator(_HttpClientFactory.CreateClient(), shortcutKey, useZipToCompress);
            var zipExists = await AxStorage.ExistsAsync(zipCreator.ZipOutputFile, AxConfig.Current.S3CacheBucket);
            if (!zipExists)
            {
                return View("Show_NotFound");
            }
            var result = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3CacheBucket, zipCreator.ZipOutputFile);
            var stream = result.Item1;


            var fileStreamResult = useZipToCompress ? File(stream, "application/zip", "site.zip") : File(stream, "application/x-compressed", "site.tgz");
            return fileStreamResult;
        }

        [PrototypeLoad]
        [Authentication(AuthenticationRole.Viewer)]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [MiddlewareFilter(typeof(CompressionPipeline))]
        [LicenseCheck]
        public async Task<ActionResult> FetchContentFile(string shortcut, string path, ShortcutKey shortcutKey = null)
        {

            var evaluation = VerifyShortcutExists(shortcutKey);
            if (evaluation != null)
            {
                return View("Show_NotFound");
            }
            //remove leading slash
            if (path.StartsWith("/"))
                path = path.Substring(1);

            string[] extns = { ".jpg", ".jpeg", ".bmp", ".png", ".gif", ".svg", ".ico", ".art", ".xbm", ".icns"};

            if (extns.Max(str => path.IndexOf(str, StringComparison.Ordinal)) != -1)
            {
                return View("Show_NotFound");
            }

            var content = "";
            try
            {
                var result = await GetContentFromS3Async(path, shortcutKey, shortcutKey.TargetPrototype);
                content = result.Item1;
            }
            catch (Exception e)
            {
                Log.LogExceptionWithId(Guid.NewGuid(), e);
                return View("Show_NotFound");
            }

            var processedContent = UrlProcessor.ProcessHtml(content, (x) => x);

            return new ContentResult() {Content = processedContent, ContentType = GetContentTypeFromPath(path)};
        }

        public async Task<ActionResult> Generate(string shortcutMappingId, string securityToken, int fileVersion, bool customLogin = false, bool basicLinks = false, int revNum = -1, bool forceFullRegen = false, Guid? singlePageId = null)
        {
            if (AxConfig.Current.SecurityToken != securityToken)
            {
                return null;
            }

            var id = Guid.Parse(shortcutMappingId);

            ISession session = _DbSessionManager.Current();
            var shortcutMapping = ShortcutMapping.GetFromGuid(id, session);
            if (shortcutMapping == null)
            {
                return null;
            }

            await _GeneratorLauncher.Launch(shortcutMapping.ShortcutKey, id, fileVersion, customLogin, basicLinks, false, revNum, forceFullRegen, singlePageId);

            return this.Content("generator success");
        }

        [PrototypeLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [MiddlewareFilter(typeof(CompressionPipeline))]
        [LicenseCheck]
        public async Task<ActionResult> GetSitemap(string shortcut, ShortcutKey shortcutKey)
        {
            var version = shortcutKey.TargetPrototype.RevisionDirNumber;
            try
            {
                if (!AxVersion.TryParseFromRevision(version, out AxVersion minAxVersion))
                {
                    throw new Exception("Unsupported version");
                }

                string content;
                if (minAxVersion >= AxVersion.RP7)
                {
                    var result = await GetContentFromS3Async("data/document.js", shortcutKey, shortcutKey.TargetPrototype);
                    content = result.Item1;
                    
                    if (minAxVersion >= AxVersion.RP7_MINIFIED)
                    {
                        content = DeMinifier.DeMinify(content);
                    }

                    JObject documentObject = null;

                    try
                    {
                        documentObject = JsonConvert.DeserializeObject<JObject>(content);
                    }
                    catch (Exception ex)
                    {
                        if(ex.GetType() == typeof(JsonReaderException))
                        {
                            // Some parsing error occured, strip non-json parts before parsing
                            content = content.Substring(content.IndexOf('{'), content.LastIndexOf('}') - content.IndexOf('{') + 1);
                            documentObject = JsonConvert.DeserializeObject<JObject>(content);
                        }
                        else
                        {
                            Log.Warn($"Content could not be properly parsed. Used secondary parsing method which could jump over errors. Exception: {ex}");
                            documentObject = JObject.Parse(content).ToObject<JObject>();
                        }
                        
                    }

                    content = JsonConvert.SerializeObject(documentObject["sitemap"]);
                }
                else if (minAxVersion >= AxVersion.RP6_5)
                {
                    var result = await GetContentFromS3Async("data/sitemap.js", shortcutKey, shortcutKey.TargetPrototype);
                    content = result.Item1;
                    content = DeMinifier.DeMinify(content);
                }
                else
                {
                    var result = await GetContentFromS3Async("data/sitemap.js", shortcutKey,shortcutKey.TargetPrototype);
                    content = result.Item1;

                    var start = content.IndexOf("{");
                    var end = content.LastIndexOf("}", StringComparison.Ordinal);
                    content = content.Substring(start, end - start + 1);
                }
                    content = UrlProcessor.ProcessHtml(content, (x) => x);

                return this.Content(content, "application/json", Encoding.UTF8);
            }
            catch (Exception e)
            {
                Log.Error($@"########################################
POSSIBLE JSON PARSING ERROR!
ResourceDirVersion: {version}
Shortcut: {shortcut}
Exception: {e}
########################################");
                return StatusCode(500);

            }
        }

        private string SecuresCssAndWebFonts(string delimitedHtml)
        {
            if (AxConfig.ON_PREM) //don't proxy links for onprem
                return delimitedHtml;

            if (!Request.IsSecure(true))
            {
                return delimitedHtml;
            }

            try
            {

                // Initialize map
                var fontSecureUrlMap = new Dictionary<string, string>();
                HttpContext.Items["fontSecureUrlMap"] = fontSecureUrlMap;

                // Load html
                var doc = new HtmlDocument();
                doc.LoadHtml(delimitedHtml);

                // Replace css stylesheets
                var styleNodes = doc.DocumentNode.SelectNodes("//head/style");
                var linkNodes = doc.DocumentNode.SelectNodes("//head/link[@type='text/css']");

                ProcessCssLinks(linkNodes);
                ProcessStyleSheet(styleNodes);

                // Replace all urls in map
                foreach (var entry in fontSecureUrlMap)
                {
                    delimitedHtml = delimitedHtml.Replace(entry.Key, entry.Value);
                }

                return delimitedHtml;

            }
            catch (Exception e)
            {
                Log.Info("Couldn't secure css/web fonts. " + e.Message.Replace("\r","").Replace("\n", " "));
                return delimitedHtml;
            }
        }

        [AllowReadOnlyMode]
        public async Task<ActionResult> SecureReference(string d, bool? debug)
        {
            if (string.IsNullOrEmpty(d))
            {
                return View("Show_NotFound");
            }


            var fontData = SessionEncryption.SessionDecrypt(this.HttpContext,d);

            //session may have expired
            if (string.IsNullOrEmpty(fontData))
            {
                this.Response.StatusCode = 204; //send a response but don't open a blank page and set srcs to "http://"
                return this.Content("");
            }

            // Check if the current user is an Quaratia user
            if (debug == true)
            {
                var ssoResponse = await _ProxyAuthentication.Auth(_UserAuthentication.Token, true);
                if (ssoResponse.success)
                {
                    var session = _DbSessionManager.CurrentRead();
                    var axUser = ValdeRo.Model.NH.User.GetUserByGuid(ssoResponse.userId, session, false);
                    if (axUser.IsQuaratiaAccount())
                    {
                        return this.Content(fontData);
                    }
                }
            }

            _DbSessionManager.Cleanup();
            if (Response.ShouldUseCache(Request))
            {
                return Content(string.Empty);
            }

            var data = fontData.Split('|');
            if (data.Length < 2)
            {
                return View("Show_NotFound");
            }

            var fontUrl = data[1];
            bool fontFile = data[0] == "T";
            try
            {
                if (fontFile)
                {
                    await RedirectUtil.DoFontProxy(this.HttpContext, new Uri(fontUrl));
                    return new EmptyResult();
                }

                string styleSheet = "";
                var httpClient = _HttpClientFactory.CreateClient();

                await ValdeRo.Utility.Utility.RetryAction(async () =>
                {
                    var response = await httpClient.GetAsync(fontUrl);
                    response.EnsureSuccessStatusCode();
                    styleSheet = await response.Content.ReadAsStringAsync();
                }, 3, 500);

                // Load stylesheet
                string styleSheetResult = null;
                var fontSecureUrlMap = new Dictionary<string, string>();
                HttpContext.Items["fontSecureUrlMap"] = fontSecureUrlMap;

                ProcessStyleSheet(styleSheet, fontUrl);

                styleSheetResult = styleSheet;
                foreach (var entry in fontSecureUrlMap)
                {
                    styleSheetResult = styleSheetResult.Replace(entry.Key, entry.Value);
                }

                return this.Content(styleSheetResult != null ? styleSheetResult : styleSheet, "text/css");

            }
            catch // This is a recovery operation.
            {
                this.Response.StatusCode = 203;
                return
                    this.Content(
                        $"There was an error processing {(fontFile ? "fontfile" : "csslink")}: {fontUrl}. Please contact support@vendor.example for assistance.");
            }
        }

        private bool ProcessCssLinks(HtmlNodeCollection linkNodes)
        {
            if (linkNodes == null)
            {
                return false;
            }

            // Iterate over css links and secure the urls
            var found = false;
            foreach (var node in linkNodes)
            {
                var method = node.Attributes["href"];
                if (method != null)
                {
                    if (method.Value.Trim().StartsWith("http:"))
                    {
                        GetSRefUrl(method.Value.Trim(), false);
                        found = true;
                    }
                }
            }

            return found;
        }

        private void ProcessStyleSheet(HtmlNodeCollection styleNodes)
        {
            if (styleNodes == null)
            {
                return;
            }

            // Iterate over style sheet nodes
            foreach (var node in styleNodes)
            {
                var styleSheet = node.InnerHtml;
                ProcessStyleSheet(styleSheet);
            }
        }

        private void ProcessStyleSheet(string styleSheet, string styleSheetSource = null)
        {
            var startPos = 0;
            var pos = 0;

            // Find font facees
            var key = "@font-face";
            var regex = new Regex("url\\(([^\\(\\)]+)\\)");

            while (startPos < styleSheet.Length)
            {
                // Find starting point
                pos = styleSheet.IndexOf(key, startPos);
                if (pos == -1)
                {
                    break;
                }
                startPos = pos;

                // Find ending point
                var endPos = styleSheet.IndexOf(key, (startPos + 1));
                if (endPos == -1)
                {
                    endPos = styleSheet.Length;
                }

                // Iterate over matching font faces
                Match m = regex.Match(styleSheet, startPos, (endPos - startPos));
                while (m.Success)
                {
                    var strImport = m.Groups[1].Value;

                    // Trim out quotes/spaces
                    var imported = strImport.Trim(new char[] {' ', '\'', '\"'});
                    if (imported.StartsWith("http://"))
                    {
                        GetSRefUrl(imported, true);
                    }
                    else if (styleSheetSource != null)
                    {
                        int minPos = 8; // Base of http://, dont search before that.
                        var styleSheetDir = styleSheetSource;
                        var endDirPos = -1;

                        if (!imported.StartsWith("/"))
                        {
                            endDirPos = styleSheetSource.LastIndexOf('/');

                            //Don't go before indx of '//' in http://
                            if (endDirPos < minPos)
                            {
                                endDirPos = -1;
                            }
                        }
                        else
                        {
                            endDirPos = styleSheetSource.IndexOf('/', minPos);
                        }

                        if (endDirPos > minPos)
                        {
                            styleSheetDir = styleSheetSource.Substring(0, endDirPos);
                        }

                        //assuming no ../../ for now
                        var imageUrl = styleSheetDir.TrimEnd('/') + "/" + (imported.TrimStart('/'));

                        GetSRefUrl(imported, true, imageUrl);
                    }

                    // Match the next item
                    startPos = m.Index + m.Length;
                    m = regex.Match(styleSheet, startPos, (endPos - startPos));
                }

                startPos = endPos;
            }
        }

        private void GetSRefUrl(string key, bool fontFile, string absoluteUrl = null)
        {
            var map = (Dictionary<string, string>)HttpContext.Items["fontSecureUrlMap"];

            //check for dups
            if (map.ContainsKey(key))
                return;

            //put the actual secure url in the session
            var absUrl = absoluteUrl ?? key;
            var sessionKey = $"{(fontFile ? 'T' : 'F')}|{absUrl}";
            var secureRef = WebUtility.UrlEncode(SessionEncryption.SessionEncrypt(HttpContext,sessionKey));
            map[key] = string.Format("{0}/sref/?d={1}",
                HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext), secureRef);
        }

        [HttpPost]
        public async Task<ActionResult> CloudRequestFailed(string shortcut)
        {
            if (AxConfig.ON_PREM == true || AxConfig.Current.CloudRequestTrackingDisabled)
            {
                return NotFound();
            }

            ISession session = _DbSessionManager.Current();
            var favf = new CloudRequestFailedEvent
            {
                Shortcut = shortcut,
                UserAgent = Request.Headers[HeaderNames.UserAgent]
            };
            await session.SaveAsync(favf);

            return Ok();
        }

        private async Task<string> DownloadFileContent(string bucket, string key, Prototype prototype, bool? decompress = null, string? resourceDirVersion = null)
        {
            if (String.IsNullOrEmpty(resourceDirVersion))
            {
                // If strong versioning 'resourceDirVersion' is explicitly defined, we check if we should
                // decompress on the basis of that version instead of the version set on the prototype.
                resourceDirVersion = prototype.ResourceDirVersion;
            }
            var useCompression = decompress ?? CompressionUtils.UseCompression(resourceDirVersion);
            if (!useCompression)
            {
                var uncompressedContent = await AxStorage.DownloadFileToStringAsync(bucket, key);
                return uncompressedContent;
            }

            string result = string.Empty;
            var (stream, _) = await AxStorage.DownloadFileToStreamAsync(bucket, key);
            using (var decompressedStream = new MemoryStream())
            {
                _Compressor.Decompress(stream, decompressedStream);
                stream.Dispose();

                using (var reader = new StreamReader(decompressedStream, Encoding.UTF8))
                {
                    result = await reader.ReadToEndAsync();
                }
            }

            return result;
        }

        private async Task<(MemoryStream, string)> DownloadFileStream(string bucket, string key, Prototype prototype)
        {
            var useCompression = CompressionUtils.UseCompression(prototype.ResourceDirVersion);
            if (!useCompression)
            {
                return await AxStorage.DownloadFileToStreamAsync(bucket, key);
            }

            var (compressedStream, contentType) = await AxStorage.DownloadFileToStreamAsync(bucket, key);
            var decompressedOutputStream = new MemoryStream();
            _Compressor.Decompress(compressedStream, decompressedOutputStream);
            compressedStream.Dispose();

            return (decompressedOutputStream, contentType);
        }

        bool UseExpo(Prototype prototype)
        {

            if (!AxVersion.TryParseFromRevision(prototype.RevisionDirNumber, out AxVersion parsedResourceDirVersion))
            {
                return false;
            }

            if (HttpContext.IsInAppPrototypeRequest() || _HostingEnvironment.IsDevelopment())
            {
                return parsedResourceDirVersion.HasThumbnails();
            }
            
            return parsedResourceDirVersion >= AxVersion.RP10;
        }
     
        static bool UseStandalone(Prototype prototype)
        {
            if (!AxVersion.TryParseFromRevision(prototype.RevisionDirNumber, out AxVersion parsedResourceDirVersion))
            {
                return false;
            }
            return parsedResourceDirVersion >= AxVersion.RP9;
        }

        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.AuthenticateOnly)]
        [AuthorizeShortcutKey("ShortcutKey.Read")]
        [SkipLicenseCheck]
        [LicenseCheck]
        public async Task<ActionResult> ResetUnreadPublishNotesMentions(User currentUser, ShortcutKey shortcutKey)
        {
            ISession session = _DbSessionManager.Current();
            await Mention.MarkAsReadForShortcutPublishNotes(currentUser, shortcutKey, session);
            return Json(ResponseObject.Success);
        }

        [AllowReadOnlyMode]
        public async Task<ActionResult> ShowPhishingBanner(string sk)
        {
            Response.Headers.AccessControlAllowOrigin = new StringValues("*");
            if (AxConfig.Current.ReadOnlyMode)
            {
                return Content("");
            }
            if (string.IsNullOrEmpty(sk) || sk.Length < 6)
            {
                return Content("");
            }
            ISession session = _DbSessionManager.Current();
            var shortcutKey = ShortcutKey.GetFromShortcut(sk, session);
            if (shortcutKey == null)
            {
                return Content("");
            }
            var ownerLicenseInfo = await _UserActions.GetOrUpdateUserLicenseInfo(shortcutKey.User);

            if (ownerLicenseInfo == null || ownerLicenseInfo.success)
            {
                return Content("");
            }

            return Jsonp(ResponseObject.Success);

        }

        public Guid? GetCurrentUserId(ShortcutKey shortcutKey)
        {
            Guid? currentUserId = null;
            if (_UserAuthentication.Valid)
            {
                currentUserId = _UserAuthentication.UserGuid;
            }
            else
            {
                var authentication = new ViewerAuthentication(HttpContext, shortcutKey);
                if (authentication.Valid && !String.IsNullOrEmpty(authentication.Utoken))
                {
                    currentUserId = _UserAuthentication.GetUserId(authentication.Utoken);
                }
            }
            return currentUserId;
        }
    }
}
