/*
 * Generates an HTML prototype from a design document and publishes it to object storage. The
 * document comes from one file or from a directory of downloaded packages, and a generator
 * configuration is built from it. The code then renders the whole prototype, a sitemap-only
 * package or individual pages. Each output folder is packed into one multipart bundle plus a JSON
 * index. Page rows in the database are created or refreshed, search index requests are queued on
 * SQS, and per-prototype and per-page "generating" flags are read and set through a shared Redis
 * connection. Large page sets can be split across child processes of the same executable, each
 * given a work file of page ids. GenerateAsync, DoParallelGeneration and GenerateProjectMetadata
 * call PreparePlatform first and FinalizeGeneration in a finally block, and the static fields are
 * process-wide state that all of them share.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Quaratia.Client;
using Quaratia.Cloud.Search.Shared.Model;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Generators;
using Quaratia.DocumentModel.Saving;
using Quaratia.Generators.Generators;
using Quaratia.IO;
using Quaratia.Linq;
using Quaratia.Linq.Collections;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.Win32;
using Quaratia.Platform.Win32.Direct2d;
using ValdeRo.Constants;
using ValdeRo.Config;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Utility;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using StackExchange.Redis;
using ISession = NHibernate.ISession;

namespace ValdeRo.Generator
{
    public static partial class PrototypeGenerator
    {
        /// <summary>
        /// Matches a single-quoted path that contains a slash and ends in one of the listed
        /// extensions, allowing spaces before the closing quote, such as 'img/logo.png'. No quote
        /// or space may appear inside the path, so 'my img/a.png' does not match.
        /// GetProcessedFileContent applies it after the three SVG patterns and wraps each match as
        /// '[[__URL__img/logo.png]]'.
        /// </summary>
        private static readonly Regex PATTERN_1 = new Regex(
            @"'[^' ]*\/[^' ]+\.(jpg|jpeg|bmp|png|gif|svg|ico|art|xbm|icns|js|html|htm|css) *'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// Double-quoted counterpart of PATTERN_1, so "img/logo.png" becomes
        /// "[[__URL__img/logo.png]]". A value that is already wrapped ends in "]]" right before its
        /// quote, so it no longer ends in a listed extension and cannot be wrapped twice.
        /// </summary>
        private static readonly Regex PATTERN_2 = new Regex(
            @"""[^"" ]*\/[^"" ]+\.(jpg|jpeg|bmp|png|gif|svg|ico|art|xbm|icns|js|html|htm|css) *""",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches an unquoted CSS url(...) reference ending in a listed extension, such as
        /// url(images/bg.png), and unlike the quoted patterns it needs no slash. It is applied only
        /// to files whose extension is exactly ".css", after the quoted patterns. A quoted form
        /// such as url('a/b.png') has already become url('[[__URL__a/b.png]]') by then, and it then
        /// ends in "]]')", so this pattern skips it.
        /// </summary>
        private static readonly Regex PATTERN_3 = new Regex(
            @"url\([^\) ]*\.(jpg|jpeg|bmp|png|gif|svg|ico|art|xbm|icns|js|html|htm|css) *\)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        //before compression, we dont know if the generatedImage it is going to be gzipped
        private static readonly Regex SVG_PATTERN_1 = new Regex(
            @"'[^' ]*\/[^' ]+\.svg *'(?=[^>]*\bclass='[^']*\bgeneratedImage\b[^']*')",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        
        /// <summary>
        /// Double-quoted .svg path whose tag, before the next '&gt;', carries a class attribute
        /// containing the word generatedImage, as in &lt;img src="a/b.svg" class="x
        /// generatedImage"&gt;. The lookahead only checks the class and is not part of the match,
        /// so only the quoted path is replaced with the [[__SVGURL__...]] marker.
        /// </summary>
        private static readonly Regex SVG_PATTERN_2 = new Regex(
            @"""[^"" ]*\/[^"" ]+\.svg *""(?=[^>]*\bclass=""[^""]*\bgeneratedImage\b[^""]*"")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Double-quoted .svg path followed directly by a comma, one or more non-'=' characters,
        /// '=' and a double-quoted value ending in "-isGeneratedImage", for example
        /// "a/b.svg",cls="p1-isGeneratedImage". As with the other SVG patterns, only the quoted
        /// path is consumed and rewritten.
        /// </summary>
        private static readonly Regex SVG_PATTERN_3 = new Regex(
            @"""[^"" ]*\/[^"" ]+\.svg *""(?=,[^=]+=""[^""]*?-isGeneratedImage"")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static List<Amazon.CloudWatch.Model.MetricDatum> _MetricsToSend = new List<Amazon.CloudWatch.Model.MetricDatum>();

        /// <summary>
        /// Single gzip compressor used for every compressed payload. GetFolderBundle uses it for
        /// bundle entries, UploadProcessedFileContent for processed text and UploadFile for whole
        /// files.
        /// </summary>
        private static ICompression _Compressor = new GzipCompression();
        /// <summary>
        /// Collects page-level failures instead of throwing them, so that one broken page does not
        /// stop the rest. RunProc and RunCancellableProcess add to it, and so does
        /// GenerateSinglePage when single-page failures are allowed. DoParallelGeneration clears it
        /// at the start, and a concurrent bag is used because the RunProc tasks run at the same
        /// time.
        /// </summary>
        public static readonly ConcurrentBag<Exception> PagesGeneratorExceptions = new ConcurrentBag<Exception>();

        /// <summary>
        /// Null when running on-premises. The three indexing methods test !AxConfig.ON_PREM before
        /// they touch this client.
        /// </summary>
        private static readonly Amazon.SQS.IAmazonSQS _Sqs = AxConfig.ON_PREM ? null : AwsHelpers.GetAwsOptions().CreateServiceClient<Amazon.SQS.IAmazonSQS>();

        /// <summary>
        /// Message of the exception thrown by ExceptionIfNewerPrototype. Because it is public,
        /// callers can match it to tell an abort caused by a newer prototype from other failures.
        /// </summary>
        public const string NEWER_PROTO_EXCEP_MESSAGE = "Generation aborted because shortcut has a newer prototype.";
        /// <summary>
        /// Reset to null at the start of GenerateAsync and set by GeneratePrototype just before it
        /// rethrows a generator error. GeneratePrototypeSinglePage does not touch it.
        /// </summary>
        public static Exception PrototypeGeneratorException = null;
        private const string THUMBNAILS_FOLDER = "thumbnails";
        private const string PAGES_NAME = "pages.json";

        /// <summary>
        /// Timeout in seconds for the web font download loops. They sleep one second per pass and
        /// call CancelAsync when the counter reaches this value, so a stalled download is cancelled
        /// after about 30 seconds.
        /// </summary>
        private static int _WebClientTimeout = 30;

        /// <summary>
        /// Created lazily by GetSharedRedisConnection and replaced whenever it is null or reports
        /// that it is not connected. It stays null on-premises, when no connection string is
        /// configured, or when no connection has ever succeeded.
        /// </summary>
        private static ConnectionMultiplexer _RedisShared;

        /// <summary>
        /// Set by DoParallelGeneration, and by GenerateAsync when it is in bundle mode, and read by
        /// BundleAndUploadFolder. It decides whether processed (non-static) files are gzipped
        /// inside the bundle. Because it is static, the value from the latest run applies to every
        /// bundle built in this process.
        /// </summary>
        private static bool _UseCompressionInsideBundle = false;

        private static int? _DummyProcId;

        /// <summary>
        /// Caches object-key listings per package and revision for the life of the process. The key
        /// is "&lt;S3TripletBasePath&gt;/&lt;revision&gt;/&lt;package id without hyphens&gt;" and
        /// the value is the list of object keys under that prefix. Only the manifest-based
        /// DownloadPackages overload reads or fills it, and no code here removes entries.
        /// </summary>
        private static ConcurrentDictionary<string, IList<string>> _CachedPackageFiles = new ConcurrentDictionary<string, IList<string>>();
        /// <summary>
        /// Registers platform information and services and initialises the rendering layer and the
        /// application file store, in that order, before any document is loaded. If maintenance of
        /// the application files fails with UnauthorizedAccessException, the error is logged and
        /// setup continues. Any other exception propagates to the caller.
        /// </summary>
        private static void PreparePlatform()
        {
            AxPlatform.RegisterPlatformInformation(new W32PlatformInformation());
            Dx.Init();
            var platformServices = new WxPlatformServices();
            Quaratia.Client.AxClient.Touch();
            AxPlatform.RegisterPlatformServiceProvider(platformServices);
            AxPlatform.ApplicationFiles.Initialize();
            try
            {
                AxPlatform.ApplicationFiles.PerformMaintenance();
            }
            catch (UnauthorizedAccessException unauthorized)
            {
                Log.Error(unauthorized);
            }
        }

        /// <summary>
        /// Loads the configuration package with the given id from the document and casts it, so a
        /// package of another configuration type throws InvalidCastException. Web fonts are
        /// downloaded only when not on-premises, the configuration enables them and includeWebfonts
        /// is true. The metadata and package-info paths pass false to skip those downloads. The
        /// caller owns the returned configuration and disposes it.
        /// </summary>
        private static HtmlPrototypeGeneratorConfiguration GetProtoConfig(string shortcut, DocumentFile file, Guid protoConfigId, bool generateBasicLinks, bool optimizePng, bool includeWebfonts = true)
        {
            var protoConfig = (HtmlPrototypeGeneratorConfiguration)Quaratia.Client.Generators.Generator.LoadConfiguration(file, protoConfigId);
            if (!AxConfig.ON_PREM && protoConfig.IncludeWebFonts && includeWebfonts)
            {
                DownloadWebFonts(protoConfig.WebFonts, null);
            }
            // These values are forced on every load whatever the stored configuration says. They
            // set the handwriting font script tag, the prototype id, the product flag, the
            // feedback plugin and whether basic links are allowed in the HTML.
            protoConfig.UseQuaratiaHandwritingWebFont = true;
            protoConfig.QuaratiaHandwritingTag = "<script src=\"/Scripts/plugins/fonts/setupQuaratiaHandwriting.js\"></script>";
            protoConfig.PrototypeId = shortcut;
            protoConfig.IsValdero = true;
            protoConfig.LoadFeedbackPlugin = true;
            protoConfig.AllowBasicLinksInHtml = generateBasicLinks;
            if (optimizePng)
            {
                Console.WriteLine("Optimize png on");
                protoConfig.OptimizePng = true;

                // The PNG level and parallelism are overridden only when the application config
                // sets them. A null setting keeps the value stored in the configuration package.
                if (AxConfig.Current.GenOptimizePngLevel != null)
                    protoConfig.OptimizePngLevel = (int)AxConfig.Current.GenOptimizePngLevel;

                if (AxConfig.Current.GenOptimizePngParallelism != null)
                    protoConfig.OptimizePngParallelism = (int)AxConfig.Current.GenOptimizePngParallelism;
            }
            return protoConfig;
        }

        /// <summary>
        /// Runs the application file cleanup through Utility.RetryAction with 10, 500 and a
        /// predicate, then touches the placeholder file. The predicate logs the exception and
        /// returns true only for UnauthorizedAccessException. What that result and the other
        /// arguments do is decided by Utility.RetryAction.
        /// </summary>
        private static void FinalizeGeneration()
        {
            Utility.Utility.RetryAction(() =>
            {
                AxPlatform.ApplicationFiles.Cleanup();
            }, 10, 500, (e) => 
            {
                bool exceptionCaught = e is UnauthorizedAccessException;
                if (e is UnauthorizedAccessException)
                {
                    Utility.Log.Error("Cannot cleanup!", e);
                }
                return exceptionCaught;

            }, false);

            TouchPlaceholder();
        }

        /// <summary>
        /// Runs the full generator on a new STA thread and blocks until it ends. Any exception
        /// inside the thread is caught into a local, because an unhandled exception on a raw Thread
        /// would end the whole process. The generator's own result error is captured in the same
        /// way. After Join, the captured error is stored in PrototypeGeneratorException and
        /// rethrown on the calling thread.
        /// </summary>
        private static void GeneratePrototype(DocumentFile file, HtmlPrototypeGenerator generator, HtmlPrototypeGeneratorConfiguration protoConfig, AxSet<Guid> packagesToGenerate)
        {
            Exception externalException = null;
            var thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    // The local font lookup is used only on-premises with Google fonts disabled.
                    // In every other case the GoogleFonts.GoogleFontLookup is passed.
                    var googleFontLookup = (AxConfig.ON_PREM && !AxConfig.Current.EnableGoogleFonts) ? GoogleFontsLocal.GoogleFontLookup : GoogleFonts.GoogleFontLookup;
                    var result = generator.Generate(file, packagesToGenerate, googleFontLookup);
                    externalException = result.Error;
                }
                catch (Exception e)
                {
                    externalException = e;
                }
            }));
            // The apartment state must be set before Start, because setting it on a thread that is
            // already running throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Join holds the calling thread until generation finishes, so the async callers block
            // a thread for the whole render.
            thread.Join();

            if (externalException != null)
            {
                PrototypeGeneratorException = externalException;
                throw externalException;
            }
        }
        
        /// <summary>
        /// Same STA-thread pattern as GeneratePrototype, but it renders the sitemap plus one page
        /// through GenerateSitemapAndPage. An error is rethrown without being recorded in
        /// PrototypeGeneratorException.
        /// </summary>
        private static void GeneratePrototypeSinglePage(DocumentFile file, HtmlPrototypeGenerator generator, HtmlPrototypeGeneratorConfiguration protoConfig, Page pageToGenerate)
        {
            Exception externalException = null;
            var thread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    var googleFontLookup = (AxConfig.ON_PREM && !AxConfig.Current.EnableGoogleFonts) ? GoogleFontsLocal.GoogleFontLookup : GoogleFonts.GoogleFontLookup;
                    var result = generator.GenerateSitemapAndPage(file, pageToGenerate, false, googleFontLookup);
                    externalException = result.Error;
                }
                catch (Exception e)
                {
                    externalException = e;
                }
            }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            if (externalException != null)
            {
                throw externalException;
            }
        }

        /// <summary>
        /// Builds a sitemap-only package in a subfolder named by SITEMAP_ONLY_ID without hyphens,
        /// then bundles and uploads it under that id as if it were a page. The bundling step
        /// deletes the files it packs, so the loading page is written afterwards. It goes into
        /// targetGeneratedDir itself rather than into the package subfolder, so it survives.
        /// </summary>
        private static async Task GenerateAndBundleSitemapOnly(string targetGeneratedDir, HtmlPrototypeGeneratorConfiguration protoConfig, HtmlPrototypeGenerator generator, DocumentFile docFile, ShortcutKey shortcut, Prototype prototype, bool createLoadingPage = false)
        {
            var targetDir =  Path.Combine(targetGeneratedDir, AxConstants.SITEMAP_ONLY_ID.ToString("N"));
            
            GenerateBasePackageFiles(targetGeneratedDir, protoConfig, generator, docFile, AxConstants.SITEMAP_ONLY_ID);

            await BundleAndProcess(prototype, AxConstants.SITEMAP_ONLY_ID, targetDir);
            
            if (createLoadingPage)
            {
                CreateLoadingPage(shortcut, targetGeneratedDir);
            }
        }

        /// <summary>
        /// Points the shared configuration's DestinationFolder at
        /// &lt;targetGeneratedDir&gt;/&lt;packageId without hyphens&gt; and renders only the
        /// sitemap there. The configuration keeps that folder afterwards, so a caller that reuses
        /// it must reset DestinationFolder, as the page loop in DoParallelGeneration does. The
        /// current synchronization context is captured and put back after the call, so any context
        /// that GenerateOnlySitemap installs on this thread does not govern later awaits.
        /// </summary>
        private static void GenerateBasePackageFiles(string targetGeneratedDir, HtmlPrototypeGeneratorConfiguration protoConfig, HtmlPrototypeGenerator generator, DocumentFile docFile, Guid packageId)
        {
            var packageDir = Path.Combine(targetGeneratedDir, packageId.ToString("N"));

            protoConfig.DestinationFolder = packageDir;
            var syncContext = SynchronizationContext.Current;
            generator.GenerateOnlySitemap(docFile);
            SynchronizationContext.SetSynchronizationContext(syncContext);
        }

        /// <summary>
        /// Opens one multipart upload for "&lt;base path&gt;/bundle.bdat" and fills it while the
        /// folder is packed. BundleAndUploadFolder also uploads the JSON index, and only then is
        /// the upload completed. If packing throws, Complete is skipped and the upload is only
        /// disposed.
        /// </summary>
        private static async Task BundleAndProcess(Prototype prototype, Guid pageId, string targetDir)
        {
            var s3BasePath = GenFunctions.GetS3BasePath(prototype, pageId);
            
            using (var upload = AxStorage.GetMultipartUpload(AxConfig.Current.S3ContentBucket, s3BasePath + "/bundle.bdat"))
            {
                await BundleAndUploadFolder(prototype, pageId, targetDir, s3BasePath, upload);
                await upload.Complete();
            }
        }

        /// <summary>
        /// Produces metadata without rendering pages. It loads the document, builds a sitemap-only
        /// bundle and a loading page, extracts the page list, runs the optional callback and queues
        /// search index changes. The database package ids are captured before
        /// ProcessPrototypePackageInfos inserts rows for new pages. That snapshot lets
        /// IndexProjectMetadata tell new pages (Create) from known ones (Update) and find pages to
        /// remove from the index.
        /// </summary>
        public static async Task GenerateProjectMetadata(ShortcutKey shortcut, string repoSourceFilesDir, string targetGeneratedDir, string rpFile, Prototype prototype, Func<Task> onMetadataReady, User user, Manifest teamManifest = null)
        {
            PreparePlatform();
            try
            {
                using (var file = new DocumentFile())
                {
                    file.FileLockingEnabled = false;
                    // Both a manifest and a non-empty directory are needed. A manifest with an
                    // empty directory falls back to loading rpFile.
                    var isTeamProj = teamManifest != null && !string.IsNullOrEmpty(repoSourceFilesDir);
                    // The error variable declared in this condition stays in scope for the rest of
                    // the using block, which is why the later reloads reuse it.
                    if (!(isTeamProj ? file.LoadFromDir(repoSourceFilesDir, out var error) : file.Load(rpFile, out error)))
                        throw new Exception(error);

                    // The prototype's own configuration package id wins, and the document default
                    // applies only when it is null.
                    var protoConfigId = prototype.PrototypeConfigPkgId ?? file.Document.DefaultPrototypeConfigPackageId;
                    if (isTeamProj)
                    {
                        // Team projects write the chosen id back onto the prototype. The
                        // configuration package is then downloaded at the revision the manifest
                        // records for it, and the document is reloaded so that package is present.
                        prototype.PrototypeConfigPkgId = protoConfigId;
                        var protoConfigKeyInfo = teamManifest.GetKeyInfo(protoConfigId);
                        var protoConfigRevision = protoConfigKeyInfo.Revision;
                        await DownloadPackages(shortcut, protoConfigRevision, new[] { protoConfigId }, repoSourceFilesDir, true);

                        if (!file.LoadFromDir(repoSourceFilesDir, out error))
                            throw new Exception(error);
                    }
                    HashSet<Guid> existingDbPackageIds;
                    using (var ns = Db.CreateSession())
                    {
                        existingDbPackageIds = PrototypePackageInfo.GetFromShortcut(shortcut, ns).Select(x => x.PackageId).ToHashSet();
                    }
                    // The generator is null, so page file names come from the document.
                    // pagesToGenerate is also null, so every sitemap page in the configured set
                    // gets a row, and the returned tuple is not used.
                    ProcessPrototypePackageInfos(file, shortcut, null, false, false);
                    //solve shortcut prototype config issue
                    using (var protoConfig = GetProtoConfig(shortcut.Shortcut, file, protoConfigId, false, false, false))
                    {
                        // The last argument requests the loading page. The configuration was
                        // loaded with web font downloads turned off, because only the sitemap is
                        // rendered here.
                        await GenerateAndBundleSitemapOnly(targetGeneratedDir, protoConfig, GetGenerator(protoConfig), file, shortcut, prototype, true);
                        // This first extraction's page list is the one indexed below, and it is
                        // taken before the callback runs.
                        var pages = await ExtractPages(targetGeneratedDir, protoConfig, file);
                        if (onMetadataReady != null)
                        {
                            await onMetadataReady();
                            if (isTeamProj)
                            {
                                // For team projects the document is reloaded after the callback
                                // and the configuration is re-parented to it. The extraction that
                                // follows then reads the reloaded document.
                                if (!file.LoadFromDir(repoSourceFilesDir, out error))
                                    throw new Exception(error);

                                protoConfig.SetParentDocument(file.Document);
                            }
                        }
                        await ExtractPages(targetGeneratedDir, protoConfig, file);
                        
                        // Compares the extracted pages with the snapshot taken before the database
                        // rows were updated.
                        await IndexProjectMetadata(shortcut, user, pages, existingDbPackageIds);
                    }
                }
            }
            finally
            {
                FinalizeGeneration();
            }
        }
        
        /// <summary>
        /// Writes the embedded loading-page template as loading.html in the target folder. The
        /// template content is copied unchanged.
        /// </summary>
        private static void CreateLoadingPage(ShortcutKey shortcut, string targetGeneratedDir)
        {
            var loadingPagePath = Path.Combine(targetGeneratedDir, "loading.html");
            
            var contents = GetTemplateResourceContent("loading-page-template.html");
            File.WriteAllText(loadingPagePath, contents);
        }

        /// <summary>
        /// Renders a chosen set of single pages, and on full-document runs also maintains the
        /// generation manifest and deletes prototypes that are no longer used. Page failures go
        /// into PagesGeneratorExceptions instead of being thrown. When a full-document run has more
        /// pages than the configured threshold, or parallel work is forced, the pages are handed to
        /// child processes. Otherwise each page is rendered in this process, one after another,
        /// with one shared generator and configuration.
        /// </summary>
        public static async Task DoParallelGeneration(string rpFile, ShortcutKey shortcut, Prototype prototype, List<Guid> pageIds, string repoSourceFilesDir, string outputDir, string genTempDir, bool generateBasicLinks, bool optimizePng, bool generateAllDocumentPages, bool useCompressionInsideBundle, User user, GenerationManifest genManifest = null, Manifest teamManifest = null)
        {
            PagesGeneratorExceptions.Clear();
            PreparePlatform();
            _UseCompressionInsideBundle = useCompressionInsideBundle;
            try
            {
                using (var file = new DocumentFile())
                {
                    file.FileLockingEnabled = false;
                    HtmlPrototypeGenerator generator = null;

                    var isTeamProj = teamManifest != null && !string.IsNullOrEmpty(repoSourceFilesDir);
                    // For team projects rpFile is never loaded. The document is only loaded from
                    // the directory after its configuration package has been downloaded.
                    if (!isTeamProj && !file.Load(rpFile, out var error))
                        throw new Exception(error);

                    var protoConfigId = prototype.PrototypeConfigPkgId ?? file.Document.DefaultPrototypeConfigPackageId;
                    if (isTeamProj)
                    {
                        // Only the configuration package is fetched at this point. Page packages
                        // are downloaded later, per page, at their own manifest revisions inside
                        // RunGenerateSinglePage.
                        await DownloadPackages(shortcut, teamManifest.GetKeyInfo(protoConfigId).Revision, new[] { protoConfigId }, repoSourceFilesDir, false);

                        if (!file.LoadFromDir(repoSourceFilesDir, out error))
                            throw new Exception(error);
                    }

                    Dictionary<Guid, PrototypePackageInfo> currentDbPackages = null;

                    using (var ns = Db.CreateSession())
                    {
                        // ToDictionary throws ArgumentException if two rows share a PackageId.
                        // Pages with no row are simply missing from the dictionary.
                        currentDbPackages = PrototypePackageInfo.GetFromShortcut(shortcut, ns).ToDictionary(x => x.PackageId, v => v);
                    }

                    List<Guid> finalPageIdsToGenerate = new List<Guid>();

                    if (generateAllDocumentPages)
                    {
                        // Web fonts are skipped for this configuration because it is used only to
                        // list the candidate pages.
                        using (var protoConfig = GetProtoConfig(shortcut.Shortcut, file, protoConfigId, generateBasicLinks, false, false))
                        {
                            // The explicitly requested page ids are skipped here. Only other
                            // document pages of type "Quaratia:Page" that ShouldGenerateSinglePage
                            // accepts are added, so the requested ids themselves are not rendered
                            // by this branch.
                            foreach (var pageId in protoConfig.EffectivePageIdsToGenerate)
                            {
                                if (pageIds.Contains(pageId))
                                {
                                    continue;
                                }
                                
                                var packageInfo = protoConfig.CurrentDocument.GetPackageInfo(pageId);

                                // Ids with no package info, or whose package type is not the page
                                // type, are left out.
                                if (packageInfo is null || packageInfo.PackageTypeName != "Quaratia:Page")
                                {
                                    continue;
                                }

                                // TryGetValue leaves p null for a page with no database row.
                                // ShouldGenerateSinglePage then decides on the Redis flag and on
                                // whether the bundle exists.
                                currentDbPackages.TryGetValue(pageId, out var p);
                                if (await ShouldGenerateSinglePage(prototype, pageId, p))
                                {
                                    finalPageIdsToGenerate.Add(pageId);   
                                }
                            }
                        }
                    }
                    else
                    {
                        // Requested ids are filtered only by ShouldGenerateSinglePage here,
                        // without the page-type check that the full-document branch applies.
                        foreach (var pageId in pageIds)
                        {
                            currentDbPackages.TryGetValue(pageId, out var p);
                            if (await ShouldGenerateSinglePage(prototype, pageId, p))
                            {
                                finalPageIdsToGenerate.Add(pageId);   
                            }
                        }
                    }
                    

                    var pageIdsToGenerate = finalPageIdsToGenerate.ToArray();
                    var numPages = pageIdsToGenerate.Length;
                    // If MaxParallelSinglePageProcesses is 4, the threshold is 8. A full-document
                    // run with 20 pages then goes parallel, while 8 pages are rendered in-process
                    // unless ForceSinglePageParallelGeneration is set. Runs that are not
                    // full-document never go parallel.
                    var maxParallelProcesses = (AxConfig.Current.MaxParallelSinglePageProcesses * 2);
                    var forcePageParallelProcessesAlways = AxConfig.Current.ForceSinglePageParallelGeneration;
                    var doParallelGen = generateAllDocumentPages && (forcePageParallelProcessesAlways || numPages > maxParallelProcesses);
                    
                    if (generateAllDocumentPages)
                    {
                        // Checked before any rendering, so a shortcut that already points at
                        // another prototype aborts early.
                        ExceptionIfNewerPrototype(shortcut);
                    }
                    
                    //with no pages to generate, only the sitemap is generated
                    if (numPages == 0)
                    {
                        // The sitemap-only bundle goes straight into outputDir. A forced parallel
                        // run with zero pages also reaches DoParallelGenInternal, which returns at
                        // once for an empty array.
                        using (var protoConfig = GetProtoConfig(shortcut.Shortcut, file, protoConfigId, generateBasicLinks, optimizePng))
                        {
                            generator = GetGenerator(protoConfig);

                            await GenerateAndBundleSitemapOnly(outputDir, protoConfig, generator, file, shortcut, prototype);
                        }
                    }
                    
                    // Only the rows of the pages selected above are created or updated, and the
                    // names come from the document because no generator is passed.
                    ProcessPrototypePackageInfos(file, shortcut, null, false, false, pageIdsToGenerate);

                    if (doParallelGen)
                    {
                        // The revision is -1 when there is no team manifest, and RunProc then
                        // leaves out the revNum argument.
                        await DoParallelGenInternal(pageIdsToGenerate, shortcut, teamManifest?.Revision ?? -1, isTeamProj, outputDir, genTempDir);
                    }
                    else
                    {
                        using (var protoConfig = GetProtoConfig(shortcut.Shortcut, file, protoConfigId, generateBasicLinks, optimizePng))
                        {
                            generator = GetGenerator(protoConfig);

                            foreach (var pageId in pageIdsToGenerate)
                            {
                                currentDbPackages.TryGetValue(pageId, out var dbPageInfo);

                                // Each page renders into <outputDir>/<page id without hyphens>.
                                // DestinationFolder is reset on every pass because
                                // GenerateSinglePage can point it elsewhere when it writes the
                                // failure placeholder.
                                string targetDir = Path.Combine(outputDir, pageId.ToString("N"));
                                protoConfig.DestinationFolder = targetDir;
                               
                                // A null dbPageInfo marks the page as new, which makes its index
                                // request a Create instead of an Update.
                                await GenerateSinglePage(shortcut, prototype, pageId, repoSourceFilesDir, targetDir, genTempDir, file, generator, protoConfig, user, teamManifest, dbPageInfo);
                            }
                        }
                    }
                    
                    if (generateAllDocumentPages)
                    {
                        // Checked again after rendering, so a newer prototype that appeared during
                        // the run stops the manifest changes and the deletions below.
                        ExceptionIfNewerPrototype(shortcut);
                        if (genManifest != null)
                        {
                            //add new keys
                            //remove deleted keys
                            var pageFileNames = new List<string>(
                                file.Document.GetAllPackageInfos()
                                    .Where(info => info.PackageTypeName == "Quaratia:Page").Select(info =>
                                        GetPageFileName(generator, info.PackageId, file.Document)));

                            // Removes entries whose page file name no longer exists in the
                            // document. ToList takes a copy of the matches first, so the
                            // dictionary is not changed while it is being enumerated.
                            foreach (var kvp in genManifest.PageNameToProtoId.Where(s=>!pageFileNames.Contains(s.Key)).ToList())
                            {
                                genManifest.PageNameToProtoId.Remove(kvp.Key);
                            }

                            // Only the pages just generated are pointed at this prototype. Other
                            // entries keep their earlier prototype ids, so DeleteUnusedPrototypes
                            // keeps the prototypes they still reference.
                            foreach (var pageId in pageIdsToGenerate)
                            {
                                var pageName = GetPageFileName(generator, pageId, file.Document);
                                if (pageName != null)
                                    genManifest.PageNameToProtoId[pageName] = prototype.Id;
                            }
                        }

                        // Manifest is updated to latest revision, so deleting unused prototypes for latest revision means we're deleting
                        // unused prototypes for all revisions
                        DeleteUnusedPrototypes(shortcut, new AxSet<Guid>(pageIdsToGenerate), genManifest);
                        // Closed explicitly only on full-document runs, and the using block
                        // disposes the file in every case.
                        file.Close();
                    }
                }
            }
            finally
            {
                FinalizeGeneration();
            }
        }

        /// <summary>
        /// Splits the pages among child processes, writes one work file per process, runs them all
        /// at once and then removes the work folder. The process count is the page count when
        /// parallel work is forced. Otherwise it is pages divided by twice
        /// MaxParallelSinglePageProcesses, capped at MaxParallelSinglePageProcesses and at least 1.
        /// For example, 40 pages with a limit of 3 gives min(40/6=6, 3) = 3 processes.
        /// </summary>
        private static async Task DoParallelGenInternal(Guid[] pageBundlesToGenerate, ShortcutKey shortcut, int revisionNum, bool isTeamProject, string outputDir, string genDir)
        {
            if (pageBundlesToGenerate.Length == 0)
            {
                return;
            }
            
            var numPages = pageBundlesToGenerate.Length;

            var maxParallelProcesses = (AxConfig.Current.MaxParallelSinglePageProcesses * 2);

            var forcePageParallelProcessesAlways = AxConfig.Current.ForceSinglePageParallelGeneration;
            
            var currentProcId = GetProcessId();
            
            // The folder name includes this process id and the shortcut, so concurrent runs on one
            // machine do not collide. Team projects add a revision subfolder, such as
            // ".../4512-gen-info-single-page-abc/7".
            var singlePagesInfoDir = Path.Combine(AxConfig.Current.GeneratorTempOutput, $"{currentProcId}-gen-info-single-page-{shortcut.Shortcut}");
            if (isTeamProject)
            {
                singlePagesInfoDir = Path.Combine(singlePagesInfoDir, revisionNum.ToString());
            }
            if (!Directory.Exists(singlePagesInfoDir))
            {
                Directory.CreateDirectory(singlePagesInfoDir);
            }

            // Integer division rounds down. With 10 pages and a limit of 3, 10/6 = 1, so all pages
            // go to one process.
            var numProcs = forcePageParallelProcessesAlways ? numPages : Math.Max(1, Math.Min(numPages / maxParallelProcesses, AxConfig.Current.MaxParallelSinglePageProcesses));
            var shouldAddProc = true;
            
            var procList = new List<(string ProcName, List<Guid> PageIdsToGenerate)>();
            var procListIndex = 0;
            var pagesCounter = 0;

            Log.Info($"Generating {numPages} single pages by using {numProcs} parallel process(s).");
            
            // Processes are created on the first pass and pages are then dealt round-robin. With 3
            // processes, pages 0, 1 and 2 create and fill processes 0, 1 and 2. Once the third is
            // created shouldAddProc turns false, the index wraps to 0, and page 3 goes back to
            // process 0, so page i lands in process i mod 3.
            while (pagesCounter < numPages)
            {
                if (shouldAddProc)
                {
                    var newProcId = Guid.NewGuid().ToString("N");
                    var pageToGenToAssign = new List<Guid>();
                    procList.Add((newProcId, pageToGenToAssign));
                    shouldAddProc = procList.Count < numProcs;
                }
                
                var pageIdToProcess = pageBundlesToGenerate[pagesCounter];
                
                procList[procListIndex].PageIdsToGenerate.Add(pageIdToProcess);
 
                pagesCounter++;
                procListIndex++;

                if (!shouldAddProc && procListIndex >= procList.Count)
                {
                    procListIndex = 0;
                }
            }

            // Every work file is written before any child starts, so each child can read its page
            // list as soon as it launches.
            foreach (var procItem in procList)
            {
                WriteProcFile(procItem.ProcName, procItem.PageIdsToGenerate, singlePagesInfoDir, outputDir, genDir);
            }
            
            // A child failure is recorded by RunProc rather than thrown, so WhenAll waits for
            // every child before the work folder is removed.
            await Task.WhenAll(procList.Select(procItem => RunProc(procItem, shortcut, revisionNum, currentProcId)));

            // For team projects the folder name equals the revision, so RemoveGeneratorTempFolder
            // deletes its parent, the whole per-run folder. With revision -1 it deletes only this
            // folder.
            RemoveGeneratorTempFolder(singlePagesInfoDir, revisionNum);
        }
        
        /// <summary>
        /// Writes "&lt;procName&gt;.txt" into the work folder after deleting any file already
        /// there. The file records the page ids, the temp and output folders and CacheDirectory
        /// alongside them.
        /// </summary>
        private static void WriteProcFile(string procName, IEnumerable<Guid> pageIdsToGenerate, string singlePagesInfoDir, string outputDir, string genDir)
        {
            var currentProcInfoFilePath = Path.Combine(singlePagesInfoDir, procName + ".txt");
            if (File.Exists(currentProcInfoFilePath))
            {
                File.Delete(currentProcInfoFilePath);
            }

            var procInfo = new SinglePageProcInfo(pageIdsToGenerate, genDir, outputDir, CacheDirectory);
            procInfo.Save(currentProcInfoFilePath);
        }
        
        
        /// <summary>
        /// Starts the entry assembly with its extension changed to .exe, since Location can name a
        /// .dll when the app runs under the dotnet host. The arguments look like "abc
        /// singleproc:9f3c... parentproc:4512 revNum:7". The token source is never cancelled, so
        /// the wait lasts until the child exits. A nonzero exit code is logged with stderr and
        /// added to PagesGeneratorExceptions instead of being thrown.
        /// </summary>
        private static async Task RunProc((string ProcName, List<Guid> PageIdsToGenerate) procItem, ShortcutKey shortcut, int revNum, int parentProcId)
        {
            var sw = new Stopwatch();
            sw.Start();
            
            var exePath = Assembly.GetEntryAssembly().Location;
            exePath = Path.ChangeExtension(exePath, "exe");
            var args = $"{shortcut.Shortcut} singleproc:{procItem.ProcName} parentproc:{parentProcId}";
            if (revNum >= 0)
            {
                args += $" revNum:{revNum}";
            }
            using (var tokenSource = new CancellationTokenSource())
            {
                var result = await RunCancellableProcess(exePath, tokenSource.Token, args);

                sw.Stop();
                
                // The elapsed time is in whole seconds by integer division, so 1999 ms is logged
                // as 1 s.
                Log.Info($"Generate Single Page Child process finished with code {result.ExitCode}. Shortcut: {shortcut.Shortcut}, Pages Count: {procItem.PageIdsToGenerate.Count}, Elapsed Time: {sw.ElapsedMilliseconds / 1000} s");
                
                if (result.ExitCode != 0)
                {
                    Log.Error($"Shortcut {shortcut.Shortcut} pages {string.Join(", ", procItem.PageIdsToGenerate)} failed with error {result.StdErr}");
                    PagesGeneratorExceptions.Add(new Exception("Single Page child process terminated with nonzero exit code. StdErr: " + result.StdErr));
                }
            }
        }
        
        /// <summary>
        /// Starts the process with stdout, stderr and combined output collected into three builders
        /// by ExternalProcessUtil, then waits for it to exit. If the wait is cancelled, the
        /// TaskCanceledException is recorded in PagesGeneratorExceptions and a process that is
        /// still running is killed. The collected output and exit code are returned.
        /// </summary>
        private static async Task<ExecutionResult> RunCancellableProcess(string exe, CancellationToken cancellationToken, string args = "", Action<string> onOutputReceived = null, Action<string> onErrorReceived = null, ProcessOptions options = null)
        {
            var startInfo = ExternalProcessUtil.CreateProcessStartInfo(exe, args, options);
            var stdOut = new StringBuilder();
            var stdErr = new StringBuilder();
            var totalMessage = new StringBuilder();

            using (var process = ExternalProcessUtil.CreateAndStartProcess(startInfo, stdOut, stdErr, totalMessage, onOutputReceived, onErrorReceived, options))
            {
                try
                {
                    await process.WaitForExitAsync(cancellationToken);
                }
                catch (TaskCanceledException e)
                {
                    PagesGeneratorExceptions.Add(e);
                }

                if (cancellationToken.IsCancellationRequested && !process.HasExited)
                {
                    process.Kill();
                }

                return new ExecutionResult()
                {
                    StdErr = stdErr.ToString(),
                    StdOut = stdOut.ToString(),
                    TotalMessage = totalMessage.ToString(),
                    ExitCode = process.ExitCode
                };
            }
        }
        
        /// <summary>
        /// Claims the page through Redis, renders it from a private copy of the repository, records
        /// success or failure in the database and packs the folder into an uploaded bundle. The
        /// early return for an unclaimed page comes before the try, so a flag held by another
        /// worker is never cleared here. Once the page is claimed, the finally block always deletes
        /// the temp folders and clears this page's flag, even on failure. A later run can then
        /// retry the page.
        /// </summary>
        private static async Task GenerateSinglePage(ShortcutKey shortcut, Prototype prototype, Guid pageId, string repoSourceFilesDir, string pageTargetGeneratedDir, string genTempDir, DocumentFile file, HtmlPrototypeGenerator generator, HtmlPrototypeGeneratorConfiguration protoConfig, User user, Manifest teamManifest = null, PrototypePackageInfo dbPageInfo = null, bool isSinglePageGenerationAllowed = true)
        {
            var sw = new Stopwatch();
            sw.Start();
            if (!await GetSetShouldGenerateSinglePage(prototype, pageId, dbPageInfo))
            {
                if (Directory.Exists(pageTargetGeneratedDir))
                {
                    Directory.Delete(pageTargetGeneratedDir, true);
                }
                return;
            }
           
            // The path looks like "<GeneratorTempOutput>/4512-gen-page-sources-<page id without
            // hyphens>". Any earlier copy is deleted first, so stale files from a previous run
            // under the same process id do not mix in.
            string pageSourceFilesDir = Path.Combine(AxConfig.Current.GeneratorTempOutput, $"{GetProcessId()}-gen-page-sources-{pageId.ToString("N")}");
            try
            {
                if (Directory.Exists(pageSourceFilesDir))
                {
                    Directory.Delete(pageSourceFilesDir, true);
                }
                Directory.CreateDirectory(pageSourceFilesDir);
                if (repoSourceFilesDir != null)
                {
                    CopyFilesRecursively(repoSourceFilesDir, pageSourceFilesDir);                    
                }
                var generated = false;
                try
                {
                    // The private copy is passed only when a repository directory was given.
                    // isInitialPageGen is true when the page had no database row.
                    await RunGenerateSinglePage(file, shortcut, user, pageId, repoSourceFilesDir != null ? pageSourceFilesDir : null, generator, protoConfig, dbPageInfo == null, teamManifest);
                    SetPrototypeInfoGenerationStatus(pageId, shortcut, true);
                    generated = true;
                }
                catch (Exception e)
                {
                    SetPrototypeInfoGenerationStatus(pageId, shortcut, false);
                    // When single-page failures are not allowed, the error is rethrown. No
                    // placeholder is written, although the finally block still cleans up.
                    if (isSinglePageGenerationAllowed)
                    {
                        PagesGeneratorExceptions.Add(e);
                    }
                    else
                    {
                        throw;
                    }
                }
                // A page that failed but still exists in the document gets a placeholder. It
                // consists of the sitemap files plus the failed-page template saved under the
                // page's own file name, so the uploaded bundle still contains that page.
                if (!generated && protoConfig.CurrentDocument.GetPackageInfo(pageId) != null)
                {
                    if (Directory.Exists(pageTargetGeneratedDir))
                    {
                        Directory.Delete(pageTargetGeneratedDir, true);
                    }
                    var parentDir = Directory.GetParent(pageTargetGeneratedDir);
                    if (!parentDir.Exists)
                    {
                        parentDir.Create();
                    }
                
                    // GenerateBasePackageFiles writes to <parent>/<page id without hyphens>, which
                    // is the page folder when it is named by page id, as in DoParallelGeneration.
                    // It also changes the shared configuration's DestinationFolder.
                    GenerateBasePackageFiles(parentDir.FullName, protoConfig, generator, file, pageId);
                    
                    var fileName = HtmlPrototypeGenerator.GetPageFileNameFromId(file.Document, pageId) + ".html";
                    var failedPageTargetPath = Path.Combine(pageTargetGeneratedDir, fileName);
                    var failedPageContents = GetTemplateResourceContent("failed-page-template.html");
                    File.WriteAllText(failedPageTargetPath, failedPageContents);
                }

                // Checked after rendering, so a page whose shortcut moved to a newer prototype
                // during rendering is not uploaded.
                ExceptionIfNewerPrototype(shortcut);
                
                // The top-level resources folder is deleted before bundling, so it is left out of
                // the page bundle.
                var pageResourcesDir = Path.Combine(pageTargetGeneratedDir, "resources");
                if (Directory.Exists(pageResourcesDir))
                {
                    Directory.Delete(pageResourcesDir, true);
                }
                sw.Stop();
                
                Log.Info("Generate Single Page {1}: {0} s", sw.ElapsedMilliseconds / 1000, pageId);

                sw.Reset();
                sw.Start();
                
                Console.WriteLine($"Processing prototype single page {pageId}");
                // Bundling deletes each file as it is packed, and the finally block removes
                // whatever remains of the folder.
                await BundleAndProcess(prototype, pageId, pageTargetGeneratedDir);
                    
                sw.Stop();

                Log.Info("Process Single Page {1}: {0} s", sw.ElapsedMilliseconds / 1000, pageId);
            }
            finally
            {
                if (Directory.Exists(pageSourceFilesDir))
                {
                    Directory.Delete(pageSourceFilesDir, true);
                }
                if (Directory.Exists(pageTargetGeneratedDir))
                {
                    Directory.Delete(pageTargetGeneratedDir, true);
                }
                await SetPageGenerationStatus(prototype, pageId, false);
            }
        }

        /// <summary>
        /// Does nothing unless single-page generation is enabled. Success clears
        /// GenerationFailedTimestamp and failure sets it to the current local time.
        /// ShouldGenerateSinglePage and GetSetShouldGenerateSinglePage return true for any row with
        /// a timestamp, so failed pages are rendered again even when a bundle exists. The
        /// transaction is committed only when a row was found.
        /// </summary>
        private static void SetPrototypeInfoGenerationStatus(Guid pageId, ShortcutKey shortcut, bool success)
        {
            if (!AxConfig.Current.AllowSinglePageGenerator)
            {
                return;
            }
            using (var ns = Db.CreateSession())
            {
                using (var tx = ns.BeginTransaction())
                {
                    var dbPageInfo = PrototypePackageInfo.GetFromPackageAndShortcut(pageId, shortcut, ns);
                    if (dbPageInfo != null)
                    {
                        dbPageInfo.GenerationFailedTimestamp = success ? null : DateTime.Now;
                        tx.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Decides which pages the generator must know about, downloads their packages for team
        /// projects, and renders one page. Team projects start from just this page. Other projects
        /// start from the sitemap pages, limited to the effective set unless GenerateAllPages is
        /// on. The page's recursive package dependencies are added in both cases, and the list is
        /// then cut down to the page type.
        /// </summary>
        private static async Task RunGenerateSinglePage(DocumentFile file, ShortcutKey shortcut, User user, Guid pageId, string repoSourceFilesDir, HtmlPrototypeGenerator generator, HtmlPrototypeGeneratorConfiguration protoConfig, bool isInitialPageGen, Manifest teamManifest = null)
        {
            List<Guid> pageIdsToGenerate;
            var isTeamProj = teamManifest != null && !string.IsNullOrEmpty(repoSourceFilesDir);
            if (isTeamProj)
            {
                pageIdsToGenerate = new List<Guid> { pageId };                
            }
            else
            {
                pageIdsToGenerate = protoConfig.CurrentDocument.Sitemap.PageGuids;
                if (!protoConfig.GenerateAllPages)
                {
                    pageIdsToGenerate = protoConfig.EffectivePageIdsToGenerate.Intersect(pageIdsToGenerate).ToList();
                }
            }
            
            // Dependencies are appended without removing duplicates. A repeated id does not copy
            // again, because DownloadFilePreCachedLocally skips target files that already exist.
            GetAllPackageDependencies(file.Document.GetPackageInfo(pageId), pageIdsToGenerate);

            if (isTeamProj)
            {
                await DownloadPackages(shortcut, pageIdsToGenerate, teamManifest, repoSourceFilesDir, false);

                // The document is reloaded after the download so it includes the new packages, and
                // the configuration is re-parented to the reloaded document.
                if (!file.LoadFromDir(repoSourceFilesDir, out var error))
                    throw new Exception(error);

                protoConfig.SetParentDocument(file.Document);
            }
            
            var pagesToGenerate = new List<Guid>();
            foreach (var id in pageIdsToGenerate)
            {
                var packageInfo = protoConfig.CurrentDocument.GetPackageInfo(id);
                if (packageInfo != null && packageInfo.PackageTypeName == "Quaratia:Page")
                {
                    pagesToGenerate.Add(id);
                }
            }
            
            // If the package does not load as a Page, an empty Page carrying the same id is
            // created so that the generator can still be called for that id.
            var pageToGenerate = file.LoadPackage(pageId, "Quaratia:Page") as Page;
            if(pageToGenerate == null)
            {
                pageToGenerate = new Page(file.Document, null);
                pageToGenerate.SetPackageId(pageId);
            }

            protoConfig.PageIdsToGenerate = pagesToGenerate;
            protoConfig.AssignFilenameToAllPages = true;
            GeneratePrototypeSinglePage(file, generator, protoConfig, pageToGenerate);
            
            // Indexing runs only after rendering succeeds. Its own errors are logged inside
            // IndexSinglePage and never thrown.
            await IndexSinglePage(shortcut, user, file, pageId, isInitialPageGen);
        }

        /// <summary>
        /// Queues one page index message when an index queue is configured and the code is not
        /// on-premises. A first generation sends Create with the created fields filled in, while
        /// later ones send Update with those fields null. The MessageGroupId is the filesystem id,
        /// which on a FIFO queue keeps messages for one filesystem in order. Any exception is
        /// logged and swallowed, so indexing never fails a generation.
        /// </summary>
        private static async Task IndexSinglePage(ShortcutKey shortcut, User user, DocumentFile file, Guid pageId, bool isInitialPageGen)
        {
            try
            {
                if (AxConfig.Current.IndexQueueUrl != null && !AxConfig.ON_PREM)
                {
                    FilesystemNode nodeForShortcut;
                    using (var ns = Db.CreateSession())
                    {
                        nodeForShortcut = FilesystemNode.GetFromTargetShortcut(shortcut, ns);

                        var pageInfo = file.Document.GetPackageInfo(pageId);
                        // The text fragments come from the document's search map for this page.
                        var mappedFragment = Quaratia.Generators.Generators.SearchIndexFunctions.GetSearchMap(file, pageId).Select(TextFragment.FromTuple);
                        var message = new PageIndexRequest
                        {
                            RequestType = isInitialPageGen ? RequestType.Create : RequestType.Update,
                            Name = pageInfo.PackageName,
                            PageType = PageType.PrototypeAndDesign,
                            Shortcut = shortcut.Shortcut,
                            ShortcutId = shortcut.Id,
                            Id = IndexUtils.GetRpId(shortcut.Shortcut, pageId),
                            FileType = (ShortcutType)shortcut.Type,
                            FilesystemId = nodeForShortcut.Filesystem.Id,
                            TextFragments = mappedFragment.ToArray(),
                            OrganizationId = nodeForShortcut.Filesystem.SubInstanceId,
                            NodeId = nodeForShortcut.Id,
                            ModifiedBy = user.Id,
                            ModifiedByEmail = user.DisplayEmail,
                            ModifiedOn = DateTime.UtcNow,
                            Status = shortcut.Status,
                            StatusModifiedOn = shortcut.StatusModifiedOn,
                            Assignee = shortcut.Assignee?.Id,
                            AssigneeModifiedOn = shortcut.AssigneeModifiedOn,
                            
                            CreatedOn = isInitialPageGen ? DateTime.UtcNow : null,
                            CreatedBy = isInitialPageGen ? user.Id : null,
                            CreatedByEmail = isInitialPageGen ? user.DisplayEmail : null,
                        };

                        var messageJson = message.ToJsonString();

                        var request = new Amazon.SQS.Model.SendMessageRequest(AxConfig.Current.IndexQueueUrl, messageJson);
                        request.MessageGroupId = nodeForShortcut.Filesystem.Id.ToString();
                        await _Sqs.SendMessageAsync(request);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Failed to index single page {pageId}", e);
            }
        }

        /// <summary>
        /// Sends Create or Update for each extracted page and then Remove for snapshot ids that are
        /// no longer extracted. With a snapshot of {A, B} and pages {B, C}, C is created, B is
        /// updated and A is removed. Pages are read dynamically through their Id and Name members,
        /// and the database session stays open while the messages are sent.
        /// </summary>
        private static async Task IndexProjectMetadata(ShortcutKey shortcut, User user, List<Object> pages, HashSet<Guid> currentDbPackages)
        {
            try
            {
                if (AxConfig.Current.IndexQueueUrl != null && !AxConfig.ON_PREM)
                {
                    FilesystemNode nodeForShortcut;
                    using (var ns = Db.CreateSession())
                    {
                        nodeForShortcut = FilesystemNode.GetFromTargetShortcut(shortcut, ns);

                        foreach (dynamic page in pages)
                        {
                            var isNewItem = !currentDbPackages.Contains(page.Id);
                            var rpId = IndexUtils.GetRpId(shortcut.Shortcut, page.Id);
                            
                            var message = new PageIndexRequest
                            {
                                RequestType = isNewItem ? RequestType.Create : RequestType.Update,
                                Name = page.Name,
                                PageType = PageType.PrototypeAndDesign,
                                Shortcut = shortcut.Shortcut,
                                ShortcutId = shortcut.Id,
                                FileType = (ShortcutType)shortcut.Type,
                                Id = rpId,
                                NodeId = nodeForShortcut.Id,
                                FilesystemId = nodeForShortcut.Filesystem.Id,
                                OrganizationId = nodeForShortcut.Filesystem.SubInstanceId,
                                ModifiedBy = user.Id,
                                ModifiedByEmail = user.DisplayEmail,
                                ModifiedOn = DateTime.UtcNow,
                                Status = shortcut.Status,
                                StatusModifiedOn = shortcut.StatusModifiedOn,
                                Assignee = shortcut.Assignee?.Id,
                                AssigneeModifiedOn = shortcut.AssigneeModifiedOn,
                                
                                CreatedOn = isNewItem ? DateTime.UtcNow : null,
                                CreatedBy = isNewItem ? user.Id : null,
                                CreatedByEmail = isNewItem ? user.DisplayEmail : null
                            };

                            var messageJson = message.ToJsonString();

                            var request = new Amazon.SQS.Model.SendMessageRequest(AxConfig.Current.IndexQueueUrl, messageJson);
                            request.MessageGroupId = nodeForShortcut.Filesystem.Id.ToString();
                            await _Sqs.SendMessageAsync(request);
                        }
                        
                        // Removed ids are the snapshot minus the extracted page ids. DeIndexPages
                        // logs its own errors, so a failed removal does not reach the outer catch.
                        await DeIndexPages(shortcut, currentDbPackages.Except(pages.Select(p => (Guid)((dynamic)p).Id)).ToList());
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to index metadata", e);
            }
        }

        /// <summary>
        /// Sends one Remove message per id, carrying only identity fields, and uses the same
        /// filesystem message group as the other index messages. An empty list sends nothing.
        /// </summary>
        private static async Task DeIndexPages(ShortcutKey shortcut, List<Guid> packageIds)
        {
            try
            {
                if (AxConfig.Current.IndexQueueUrl != null && !AxConfig.ON_PREM)
                {
                    FilesystemNode nodeForShortcut = null;
                    using (var ns = Db.CreateSession())
                    {
                        nodeForShortcut = FilesystemNode.GetFromTargetShortcut(shortcut, ns);
                        
                        foreach (var packageId in packageIds)
                        {
                            var rpId = IndexUtils.GetRpId(shortcut.Shortcut, packageId);
                            var message = new PageIndexRequest
                            {
                                RequestType = RequestType.Remove,
                                Shortcut = shortcut.Shortcut,
                                ShortcutId = shortcut.Id,
                                Id = rpId,
                                NodeId = nodeForShortcut.Id,
                                FilesystemId = nodeForShortcut.Filesystem.Id,
                                OrganizationId = nodeForShortcut.Filesystem.SubInstanceId,
                            };

                            var messageJson = message.ToJsonString();

                            var request = new Amazon.SQS.Model.SendMessageRequest(AxConfig.Current.IndexQueueUrl, messageJson);
                            request.MessageGroupId = nodeForShortcut.Filesystem.Id.ToString();
                            await _Sqs.SendMessageAsync(request);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Failed to deindex ungenerated pages", e);
            }
        }

        /// <summary>
        /// Local root under which downloaded objects are stored by their object key. It must be set
        /// before DownloadFilePreCachedLocally or CacheFileLocally run, because Path.Combine throws
        /// ArgumentNullException for a null path. It is also written into each child process's work
        /// file.
        /// </summary>
        public static string CacheDirectory { get; set; }

        /// <summary>
        /// A page counts as generated when the bundle index object exists under the prototype's
        /// resource prefix. The check goes through AxStorage's cached existence lookup.
        /// </summary>
        public static async Task<bool> IsSinglePageGenerated(Prototype prototype, Guid pageId)
        {
            return (await AxStorage.ExistsAsyncCached(GenFunctions.GetSinglePageBundleInfoPath(prototype.S3ResourcePrefix, pageId), AxConfig.Current.S3ContentBucket));
        }
        /// <summary>
        /// Packs the folder from its root and deletes the originals as it goes. The resulting tree
        /// is uploaded as bundleinfo.binf with nulls left out, so folders without files or
        /// subfolders carry no empty lists.
        /// </summary>
        private static async Task BundleAndUploadFolder(Prototype prototype, Guid pageId, string sourceDir, string s3prefix, MultipartBundleUpload upload)
        {
            var folderList = await GetFolderBundle(upload, sourceDir, sourceDir, false, true, true, _UseCompressionInsideBundle);
            var json = JsonConvert.SerializeObject(folderList, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            await AxStorage.UploadStringToFileAsync(json, AxConfig.Current.S3ContentBucket, s3prefix + "/bundleinfo.binf");
        }

        /// <summary>
        /// Returns false when Redis is unavailable, so callers treat the prototype as not
        /// generating.
        /// </summary>
        public static async Task<bool> IsPrototypeGenerating(Prototype prototype)
        {
            var db = await GetRedisDatabase();
            var result = (db != null) ? (await db.IsPrototypeGenerating(prototype)) : false;
            return result;
        }

        /// <summary>
        /// Deletes the folder, or its parent when the folder's name is the positive revision
        /// number. For example ".../4512-gen-info-single-page-abc/7" with revNum 7 deletes
        /// ".../4512-gen-info-single-page-abc". A revision of 0 or -1 deletes only the given
        /// folder. Errors are logged and not thrown.
        /// </summary>
        public static void RemoveGeneratorTempFolder(string folderPath, int revNum, bool recursive = true)
        {
            try
            {
                var directoryInfo = new DirectoryInfo(folderPath);
                //There was a change regarding the temporary output folder and how we manage cleanup.
                //If we don't have the folder name correct just cleanup the parent folder that contains relevant generation info
                if (revNum > 0 && directoryInfo.Name.Equals(revNum.ToString()))
                {
                    directoryInfo = directoryInfo.Parent;
                }
                if (directoryInfo.Exists)
                {
                    directoryInfo.Delete(recursive);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Does nothing when Redis is unavailable.
        /// </summary>
        public static async Task SetPrototypeGenerationStatus(Prototype prototype, bool isGenerating)
        {
            var db = await GetRedisDatabase();
            if (db != null)
                await db.SetPrototypeGeneratingStatus(prototype, isGenerating);
        }

        /// <summary>
        /// Passes through the result of the Redis extension method, and returns false when Redis is
        /// unavailable.
        /// </summary>
        public static async Task<bool> GetSetPrototypeGenerationStatus(Prototype prototype)
        {
            var db = await GetRedisDatabase();
            var result = (db != null) ? (await db.GetSetPrototypeGeneratingStatus(prototype)) : false;
            return result;
        }

        public static async Task<bool> IsPageGenerating(Prototype prototype, Guid pageId)
        {
            var db = await GetRedisDatabase();
            var result = (db != null) ? (await db.IsPageGenerating(prototype, pageId)) : false;
            return result;
        }

        /// <summary>
        /// GenerateSinglePage calls this with false in its finally block to release the page's
        /// claim. With no Redis connection it does nothing.
        /// </summary>
        public static async Task SetPageGenerationStatus(Prototype prototype, Guid pageId, bool isGenerating)
        {
            var db = await GetRedisDatabase();
            if (db != null)
                await db.SetPageGeneratingStatus(prototype, pageId, isGenerating);
        }

        /// <summary>
        /// GetSetShouldGenerateSinglePage treats false as "no worker holds this page" and goes on
        /// to claim and render it. Without Redis this method always returns false, so nothing
        /// prevents two workers from rendering the same page.
        /// </summary>
        public static async Task<bool> GetSetPageGenerationStatus(Prototype prototype, Guid pageId)
        {
            var db = await GetRedisDatabase();
            var result = (db != null) ? (await db.GetSetPageGeneratingStatus(prototype, pageId)) : false;
            return result;
        }
        
        /// <summary>
        /// Read-only check that changes no flag. When single-page generation is off it always
        /// returns true. Otherwise a page being generated elsewhere returns false, a page with a
        /// recorded failure returns true, and any other page returns true only when no bundle index
        /// exists yet.
        /// </summary>
        private static async Task<bool> ShouldGenerateSinglePage(Prototype prototype, Guid pageId, PrototypePackageInfo dbPageInfo)
        {
            if (!AxConfig.Current.AllowSinglePageGenerator)
            {
                return true;
            }
            if (await IsPageGenerating(prototype, pageId))
            {
                return false;
            }
            if (dbPageInfo != null)
            {
                if (dbPageInfo.GenerationFailedTimestamp != null)
                {
                    return true;
                }
            }
            return !await IsSinglePageGenerated(prototype, pageId);
        }
        
        /// <summary>
        /// Claiming version of ShouldGenerateSinglePage. If the get-and-set reports the page as
        /// already held, it returns false without touching the flag. A failed page returns true
        /// while keeping the claim. A page that already has a bundle releases the claim and returns
        /// false. Any other page keeps the claim and returns true, and GenerateSinglePage's finally
        /// block releases it later.
        /// </summary>
        private static async Task<bool> GetSetShouldGenerateSinglePage(Prototype prototype, Guid pageId, PrototypePackageInfo dbPageInfo)
        {
            if (!AxConfig.Current.AllowSinglePageGenerator)
            {
                return true;
            }
            if (!await GetSetPageGenerationStatus(prototype, pageId))
            {
                if (dbPageInfo != null)
                {
                    if (dbPageInfo.GenerationFailedTimestamp != null)
                    {
                        return true;
                    }
                }
                
                if (await IsSinglePageGenerated(prototype, pageId))
                {
                    await SetPageGenerationStatus(prototype, pageId, false);
                    return false;
                }
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Opens the shared connection ahead of time. Connection failures are only logged.
        /// </summary>
        public static async Task InitializeRedis()
        {
            await GetSharedRedisConnection();
        }

        /// <summary>
        /// Returns null on-premises or when no connection string is configured. A connection is
        /// opened when none exists or the current one is not connected. A failed attempt is logged,
        /// and the previous value, possibly null or disconnected, is returned.
        /// </summary>
        private static async Task<ConnectionMultiplexer> GetSharedRedisConnection()
        {
            if (AxConfig.ON_PREM || String.IsNullOrEmpty(AxConfig.Current.RedisConnectionString))
                return null;

            if ((_RedisShared == null) || !_RedisShared.IsConnected)
            {
                try
                {
                   _RedisShared = await ConnectionMultiplexer.ConnectAsync(AxConfig.Current.RedisConnectionString);
                }
                catch (Exception e)
                {
                    Log.Error("Unable connect to redis: ", e);
                }
            }

            return _RedisShared;
        }

        /// <summary>
        /// Returns null unless a connected multiplexer is available. All the status methods read a
        /// null database as "no flags".
        /// </summary>
        private static async Task<IDatabase> GetRedisDatabase()
        {
            IDatabase db = null;
            var redis = await GetSharedRedisConnection();
            if (redis != null && redis.IsConnected)
            {
                try
                {
                    db = redis.GetDatabase();
                }
                catch (Exception e)
                {
                    Log.Error("Unable to get redis database: ", e);
                }               
            }
            return db;
        }

        /// <summary>
        /// Walks a folder recursively, adds each file's bytes to the multipart upload and returns a
        /// tree of names, lengths and positions for the JSON index. Static files are added
        /// unchanged. Other files have their URLs rewritten, are encoded as UTF-8, may be gzipped,
        /// and get a ".processed" suffix in the index. With removeOriginal set, each file is
        /// deleted once added and each subfolder once emptied, but the root folder itself is kept.
        /// </summary>
        private static async Task<SinglePageFolderItem> GetFolderBundle(MultipartBundleUpload upload, string parentDir, string currentDir, bool isResourcesDir, bool isRoot, bool removeOriginal, bool useCompression)
        {
            var folderItem = new SinglePageFolderItem();

            // The name is the current path with the parent path removed. The root call passes the
            // same path twice and gets "". "C:\out\p\images" under "C:\out\p" becomes "images".
            // Each recursive call passes its own folder as the parent, so every name is one
            // segment.
            var currentFolderName = currentDir.Replace(parentDir, "");
            if (currentFolderName.StartsWith("\\"))
            {
                currentFolderName = currentFolderName.Substring(1);
            }
            folderItem.Name = currentFolderName;

            var files = Directory.GetFiles(currentDir);
            if (files.Length > 0)
            {
                folderItem.FileItems = new List<SinglePageFileItem>();

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);

                    // && binds tighter than ||, so a file is static when its lowercased extension
                    // is listed, or when running on-premises inside the resources tree.
                    var isStaticFile = GenFunctions.STATIC_EXTENSIONS.Contains(fileInfo.Extension.ToLower())
                                       || AxConfig.ON_PREM && isResourcesDir;

                    MemoryStream file_stream;
                    if (isStaticFile)
                    {
                        file_stream = new MemoryStream(await File.ReadAllBytesAsync(file));
                    }
                    else
                    {
                        var contents = await GetProcessedFileContent(fileInfo);
                        file_stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(contents));
                        if (useCompression)
                        {
                            var compressedStream = new MemoryStream();
                            _Compressor.Compress(file_stream, compressedStream);

                            file_stream.Dispose();
                            file_stream = compressedStream;
                        }
                    }

                    // The length is taken from the final stream, so for compressed entries it is
                    // the compressed size.
                    var length = (int)file_stream.Length;
                    // The position returned by the upload is stored with the length in the index
                    // entry for this file.
                    var position = (await upload.AddFile(file_stream));

                    var targetFilePath = file.Replace(currentDir, "");
                    if (targetFilePath.StartsWith("\\"))
                    {
                        targetFilePath = targetFilePath.Substring(1);
                    }
                    
                    var fileItem = new SinglePageFileItem()
                    {
                        Length = length,
                        Name = targetFilePath + (isStaticFile ? "" : ".processed"),      //new .processed suffix provides better understanding on file nature
                        Position = position
                    };
                    folderItem.FileItems.Add(fileItem);

                    if (removeOriginal)
                    {
                        File.Delete(file);
                    }
                }
            }

            var directories = Directory.GetDirectories(currentDir);
            if (directories.Length > 0)
            {
                folderItem.FolderItems = new List<SinglePageFolderItem>();

                foreach (var dir in directories)
                {
                    var dirName = Path.GetFileName(dir);
                    // Only a top-level folder named "resources", in any letter case, starts
                    // resources mode, and every folder beneath it inherits the mode. A folder
                    // named "resources" deeper in the tree, such as "css/resources", does not
                    // start it.
                    var subFolderIsResourcesDir = isResourcesDir || (isRoot && (dirName.Equals("resources", StringComparison.OrdinalIgnoreCase)));
                    
                    var subFolderItem = await GetFolderBundle(upload, currentDir, dir, subFolderIsResourcesDir, false, removeOriginal, useCompression);
                    folderItem.FolderItems.Add(subFolderItem);

                    if (removeOriginal)
                    {
                        // A non-recursive delete is enough, because the recursive call has already
                        // removed every file and subfolder inside.
                        Directory.Delete(dir);
                    }
                }
            }

            return folderItem;
        }


        /// <summary>
        /// Appends the recursively loaded package ids of root to the list passed in, duplicates
        /// included.
        /// </summary>
        private static void GetAllPackageDependencies(PackageInfo root, List<Guid> packageIds)
        {
            packageIds.AddRange(root.GetRecursiveLoadedPackageIds(true, true));
        }

        /// <summary>
        /// Full-prototype entry point. It loads the document from rpFile, or from versionrepo when
        /// rpFile is null, builds the configuration, extracts pages and refreshes the database
        /// rows. It then runs exactly one of bundle generation or legacy whole-prototype
        /// generation, updates the manifest and deletes prototypes that are no longer used. The
        /// shortcut is checked for a newer prototype both before and after generation.
        /// </summary>
        public static async Task GenerateAsync(string rpFile, string versionrepo, string targetGeneratedDir, string genTempDir, ShortcutKey shortcutKey, Prototype prototype,
                             bool isCustomLoginPrototype, bool generateBasicLinks, bool isQuaratiaUser, bool optimizePng, Manifest versionsManifest,
                             GenerationManifest genManifest, bool forceFullRegen, bool doBundleGen, bool doLegacyGen, bool useCompressionInsideBundle, bool isSinglePageGenerationAllowed, User user)
        {
            PrototypeGeneratorException = null;
            PreparePlatform();
            Console.WriteLine($"targetGeneratedDir is {targetGeneratedDir}");
            
            try
            {
                var file = new DocumentFile();
                file.FileLockingEnabled = false;
                if (rpFile != null)
                {
                    if (!file.Load(rpFile, out var error))
                        throw new Exception(error);
                }
                else
                {
                    if (versionrepo != null && !file.LoadFromDir(versionrepo, out var error))
                        throw new Exception(error);
                }

                var protoConfigId = prototype.PrototypeConfigPkgId ?? file.Document.DefaultPrototypeConfigPackageId;
                var protoConfig = GetProtoConfig(shortcutKey.Shortcut, file, protoConfigId, generateBasicLinks, optimizePng);
                protoConfig.DestinationFolder = targetGeneratedDir;

                await ExtractPages(targetGeneratedDir, protoConfig, file);
                
                // A custom login prototype viewed by someone other than an internal user generates
                // only the first child of the sitemap root.
                if (isCustomLoginPrototype && !isQuaratiaUser)
                {
                    var sitemapMaster = file.Document.Sitemap.GetObjectAsGuidFromNode(file.Document.Sitemap.Tree.Children[0]);
                    protoConfig.PageIdsToGenerate = new List<Guid> { sitemapMaster };
                    protoConfig.GenerateAllPages = false;
                }

                // pagesToGenerate stays null. GeneratePrototype therefore gets no page set, and
                // DeleteUnusedPrototypes deletes every mapping to another prototype.
                AxSet<Guid> pagesToGenerate = null;

                ExceptionIfNewerPrototype(shortcutKey);

                // Both flags set, or neither set, throws, so exactly one generation mode runs.
                if (doBundleGen && doLegacyGen)
                {
                    throw new Exception("Only bundle gen or legacy gen should be selected");
                }

                if (!doBundleGen && !doLegacyGen)
                {
                    throw new Exception("No generation type is selected; Bundle gen or legacy gen should be selected");
                }

                var generator = GetGenerator(protoConfig);
                Dictionary<Guid, PrototypePackageInfo> currentDbPackages;
                using (var ns = Db.CreateSession())
                {
                    // Captured before ProcessPrototypePackageInfos adds rows, so pages created in
                    // this run are absent from the snapshot given to GeneratePagesAndBundles.
                    currentDbPackages = PrototypePackageInfo.GetFromShortcut(shortcutKey, ns).ToDictionary(x => x.PackageId, v => v);
                }
                // The generator is passed here, so file names come from its page map when it holds
                // an entry and from the document otherwise.
                ProcessPrototypePackageInfos(file, shortcutKey, generator, isCustomLoginPrototype, isQuaratiaUser);
                
                if (doBundleGen)
                {
                    PrototypeGenerator._UseCompressionInsideBundle = useCompressionInsideBundle;
                    
                    await GeneratePagesAndBundles(file, generator, protoConfig, shortcutKey, prototype, targetGeneratedDir, genTempDir, isSinglePageGenerationAllowed, user, currentDbPackages);
                }
                
                if (doLegacyGen)
                {
                    GeneratePrototype(file, generator, protoConfig, pagesToGenerate);
                }
                 
                ExceptionIfNewerPrototype(shortcutKey);
                if (genManifest != null)
                {
                    //add new keys
                    //remove deleted keys
                    var pageFileNames = new List<string>(
                        file.Document.GetAllPackageInfos()
                            .Where(info => info.PackageTypeName == "Quaratia:Page").Select(info =>
                                (string)generator.PageIdToPageFileName[info.PackageId]));

                    // Drops manifest entries whose file name is no longer a page of the document.
                    // ToList takes a copy so the dictionary can be changed inside the loop.
                    foreach (var kvp in genManifest.PageNameToProtoId.Where(s=>!pageFileNames.Contains(s.Key)).ToList())
                    {
                        genManifest.PageNameToProtoId.Remove(kvp.Key);
                    }

                    // When the document has no pages, the manifest is only pruned.
                    if (pageFileNames.Count() > 0)
                    {
                        // With GenerateAllPages every generated page id is used. Otherwise only
                        // the configured subset is used. Each page is added or re-pointed here.
                        foreach (var pageId in (protoConfig.GenerateAllPages ? generator.PageIdToPageFileName.Keys.Cast<Guid>() : protoConfig.PageIdsToGenerate))
                        {
                            // Pages with a null file name are skipped and keep whatever prototype
                            // id they had before.
                            var pageName = (string)generator.PageIdToPageFileName[pageId];
                            if (pageName != null)
                                genManifest.PageNameToProtoId[pageName] = prototype.Id;
                        }
                    }
                }

                // Manifest is updated to latest revision, so deleting unused prototypes for latest revision means we're deleting
                // unused prototypes for all revisions
                DeleteUnusedPrototypes(shortcutKey, pagesToGenerate, genManifest);
                protoConfig.Dispose();
                file.Close();
            }
            finally
            {
                FinalizeGeneration();
            }
        }

        /// <summary>
        /// Hooks BeforeOpenBrowser so that the handler sets CancelRequested on the generator, which
        /// cancels the step that would open a browser after generation.
        /// </summary>
        private static HtmlPrototypeGenerator GetGenerator(HtmlPrototypeGeneratorConfiguration protoConfig)
        {
            var generator = new HtmlPrototypeGenerator(protoConfig);
            generator.BeforeOpenBrowser += Generator_BeforeOpenBrowser;
            return generator;
        }

        /// <summary>
        /// Deletes prototypes mapped to the shortcut other than its current target. With no page
        /// set, every such prototype is deleted. With a page set, only prototypes that no manifest
        /// entry references are deleted, and without a manifest nothing is deleted or committed.
        /// For example, with the manifest {a.html: P2, b.html: P3} and target P3, mappings to P1
        /// and P2 leave P2 in place and delete P1.
        /// </summary>
        private static void DeleteUnusedPrototypes(ShortcutKey shortcutKey, AxSet<Guid> packagesToGenerate, GenerationManifest genManifest)
        {
            using (var ns = Db.CreateSession())
            {
                using (var tx = ns.BeginTransaction())
                {
                    // The Where clause is lazy, so it runs inside the loops below while the
                    // session is still open.
                    var mappings = ShortcutMapping.GetAllForShortcut(shortcutKey, ns, false).Where(x => x.Prototype.Id != shortcutKey.TargetPrototype.Id);
                    if (packagesToGenerate == null)
                    {
                        //Generating with updated version, so just delete the unused prototypes
                        foreach (var mapping in mappings)
                        {
                             shortcutKey.DeletePrototype(mapping.Prototype, DateTime.UtcNow, ns);
                        }
                        tx.Commit();
                    }
                    else
                    {
                        // Incremental generation, so delete any prototypes that weren't just generated
                        // With an incremental generation, delete any shortcut mappings that aren't currently mapped in the manifest
                        if (genManifest != null)
                        {
                            var mappingsToDelete = mappings.Where(x => !genManifest.PageNameToProtoId.ContainsValue(x.Prototype.Id));
                            foreach (var mapping in mappingsToDelete)
                            {
                                shortcutKey.DeletePrototype(mapping.Prototype, DateTime.UtcNow, ns);
                            }
                            tx.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates Placeholder.txt in the application temp folder if it is missing. Otherwise its
        /// write time is moved to now only when it is more than one day old. Any error is ignored.
        /// </summary>
        private static void TouchPlaceholder()
        {
            // Touch the file once a day
            string placeholderFile = Path.Combine(AxPlatform.ApplicationFiles.AppTemporaryPath, "Placeholder.txt");
            try
            {
                if (System.IO.File.Exists(placeholderFile))
                {
                    if (System.IO.File.GetLastWriteTimeUtc(placeholderFile) < DateTime.UtcNow.AddDays(-1))
                    {
                        System.IO.File.SetLastWriteTimeUtc(placeholderFile, DateTime.UtcNow);
                    }
                }
                else
                {
                    System.IO.File.Create(placeholderFile).Dispose();
                }
            }
            catch
            {
                // Real errors logged elsewhere
            }
        }

        private static void DownloadWebFonts(IEnumerable<WebFont> webFonts, MethodInfo fontCacheMethod)
        {
            var tempPath = AxPlatform.CreateRandomFolder();
            foreach (var webFont in webFonts.Where(webFont => !webFont.Disabled))
            {
                try
                {
                    IEnumerable<string> cssFontRules;
                    if (webFont.FontFace)
                    {
                        cssFontRules = new[] { webFont.Text };
                    }
                    else
                    {
                        string css;
                        if (!DownloadToString(webFont.Text, out css))
                            continue;
                        cssFontRules = GetFontFaceRules(css);
                    }

                    foreach (var fontRule in cssFontRules)
                    {
                        // Group 2 is the family name, with matching quotes on both sides optional,
                        // so "font-family: 'Open Sans';" gives Open Sans.
                        var fontFamily = Regex.Match(fontRule, @"(?<=font-family\s*?\:)\s*('|""|)(.+?)(\1)\s*;", RegexOptions.Singleline);
                        // With Singleline, ".+" runs to the end of the rule after the first
                        // "src:". This gives at most one match, so the loop below runs at most
                        // once per rule.
                        var urls = Regex.Matches(fontRule, @"(?<=src\s*?\:).+", RegexOptions.Singleline);
                        if (urls.Count == 0)
                            continue;
                        int fileCounter = 0;
                        foreach (var url in urls)
                        {
                            // Matches unquoted url(...) contents that end exactly in .ttf or .otf
                            // right before ")". url(fonts/a.ttf) yields "fonts/a.ttf", while
                            // url('a.ttf') and url(a.woff2) give nothing.
                            var matches = Regex.Matches(((Match)url).Value, @"(?<=url\s*\()[^\)]*?(\.ttf|\.otf)(?=\))", RegexOptions.Singleline);
                            if (fontFamily.Success && matches.Count > 0)
                            {
                                var familyName = fontFamily.Groups[2].Value.Replace("\\", "");
                                var matchEnumerator = matches.GetEnumerator();
                                var downloadSuccessful = false;
                                var fontPath = (string)null;
                                while (!downloadSuccessful && matchEnumerator.MoveNext())
                                {
                                    var match = (Match)matchEnumerator.Current;
                                    //solve problems with similar names
                                    do
                                    {
                                        // Picks the first free name by raising the counter. "Open
                                        // Sans" gives Open Sans_1.ttf, then Open Sans_2.ttf if
                                        // that file exists. The counter is shared by every
                                        // candidate in the rule.
                                        fontPath = Path.Combine(tempPath, familyName + "_" + ++fileCounter + match.Groups[1].Value);
                                    } while (File.Exists(fontPath));
                                    var fileUri = match.Value;
                                    // A path starting with "../" is resolved against the folder of
                                    // the web font's Text. "a/css/f.css" and "../f.ttf" give
                                    // "a/css/../f.ttf".
                                    if (fileUri.StartsWith("../"))
                                    {
                                        fileUri = webFont.Text.Substring(0, webFont.Text.LastIndexOf('/') + 1) + fileUri;
                                    }
                                    downloadSuccessful = DownloadToFile(fileUri, fontPath);
                                }
                                // Only the file that downloaded is loaded. When every candidate
                                // fails, the throw leaves this web font's loops and the outer
                                // catch logs it.
                                if (downloadSuccessful)
                                {
                                    Dx.DWrite.LoadFonts(new string[] { fontPath }); 
                                }
                                else
                                {
                                    throw new Exception(String.Format("Downloads failed for all @font-face src URLs of font: {0}", familyName));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(string.Format("Exception thrown in method DownloadWebFonts: {0}\nStacktrace: {1}", e.Message, e.StackTrace));
                }
            }
        }

        private static bool DownloadToFile(string url, string destination)
        {
            if(url.StartsWith("//"))
            {
                url = "http:" + url;
            }
            var notifier = new AutoResetEvent(false);
            var success = false;
            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    AsyncCompletedEventHandler completed = (sender, e) =>
                        {
                            if (e.Error == null && !e.Cancelled)
                            {
                                success = true;
                            }
                            else
                            {
                                success = false;
                                // A cancelled download carries no Error, so a substitute exception
                                // is logged in its place.
                                Log.Warn(e.Error ?? new Exception("File exceeded max download size"));
                            }
                            
                            notifier.Set();
                        };
                    webClient.DownloadFileCompleted += completed;
                    webClient.DownloadFileAsync(new Uri(url), destination);
                    int seconds = 0;
                    while (webClient.IsBusy)
                    {
                        Thread.Sleep(1000);
                        if (++seconds == _WebClientTimeout)
                        {
                            webClient.CancelAsync();
                            break;
                        }
                    }
                    notifier.WaitOne();
                    webClient.DownloadFileCompleted -= completed;
                    return success;
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Exception thrown in method DownloadToFile: {0}\nStacktrace: {1}", e.Message, e.StackTrace));
                return false;
            }
        }

        /// <summary>
        /// Same polling and cancel scheme as DownloadToFile, but for text. A failed or cancelled
        /// download leaves result null. An exception leaves result as "" and returns false.
        /// </summary>
        private static bool DownloadToString(string url, out string result)
        {
            if (url.StartsWith("//"))
            {
                url = "http:" + url;
            }
            var notifier = new AutoResetEvent(false);
            var success = false;
            var resultRef = (string)null;
            try
            {
                using (var webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                    DownloadStringCompletedEventHandler completed = (sender, e) =>
                        {
                            if (e.Error == null && !e.Cancelled)
                            {
                                success = true;
                                resultRef = e.Result;
                            }
                            else
                            {
                                success = false;
                                Log.Warn(e.Error ?? new Exception("String exceeded max download size"));
                            }

                            notifier.Set();
                        };
                    webClient.DownloadStringCompleted += completed;
                    webClient.DownloadStringAsync(new Uri(url));
                    int seconds = 0;
                    while (webClient.IsBusy)
                    {
                        Thread.Sleep(1000);
                        if (++seconds == _WebClientTimeout)
                        {
                            webClient.CancelAsync();
                            break;
                        }
                    }
                    notifier.WaitOne();
                    result = resultRef;
                    webClient.DownloadStringCompleted -= completed;
                    return success;
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Exception thrown in method DownloadToString: {0}\nStacktrace: {1}", e.Message, e.StackTrace));
                result = "";
                return false;
            }
        }

        /// <summary>
        /// 2 &lt;&lt; 19 is 1,048,576, so downloads that announce more than 104,857,600 bytes are
        /// cancelled. When the length is unknown the value is -1 and this check never triggers.
        /// </summary>
        private static void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (e.TotalBytesToReceive > 100 * (2 << 19))
            {
                ((WebClient)sender).CancelAsync();
            }
        }

        private static IEnumerable<string> GetFontFaceRules(string css)
        {
            // Each piece is the text after one "@font-face" marker, up to the next marker. The
            // text before the first marker is a piece too, and every piece is kept when
            // StringAdditions.Any accepts it.
            return Regex.Split(css, @"@font-face").Where(fontface => Quaratia.StringAdditions.Any(fontface));
        }

        /// <summary>
        /// Reads the shortcut again in a new session and compares its target prototype with the one
        /// held in memory since the job started. If the shortcut was pointed at P2 while this job
        /// renders P1, this throws with NEWER_PROTO_EXCEP_MESSAGE.
        /// </summary>
        private static void ExceptionIfNewerPrototype(ShortcutKey shortcutKey)
        {
            bool older;
            using (var ns = Db.CreateSession())
            {
                var shortcut = ShortcutKey.GetFromShortcut(shortcutKey.Shortcut, ns);
                older = shortcut.TargetPrototype.Id != shortcutKey.TargetPrototype.Id;
            }

            if (older)
            {
                throw new Exception(NEWER_PROTO_EXCEP_MESSAGE);
            }
        }

        private static void CopyFilesRecursively(string sourceDir, string targetDir)
        {
            var sourceDirectory = new DirectoryInfo(sourceDir);
            var targetDirectory = new DirectoryInfo(targetDir);

            CopyFilesRecursively(sourceDirectory, targetDirectory);
        }
        /// <summary>
        /// Copies subfolders first, then files. Target files are opened with OpenOrCreate and
        /// written from the start without truncation, so copies should go into an empty folder, as
        /// GenerateSinglePage does.
        /// </summary>
        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }
                
            foreach (FileInfo file in source.GetFiles())
            {
                using (var srcStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var targetStream = new FileInfo(System.IO.Path.Combine(target.FullName, file.Name)).Open(FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        srcStream.CopyTo(targetStream);
                    }
                }
            }
        }
        
        /// <summary>
        /// Brings the database page rows in line with the document's pages and returns page
        /// descriptors plus every row keyed by package id. Pages are limited to sitemap pages, and
        /// to the effective set unless GenerateAllPages is on, using the configuration of the
        /// shortcut's target prototype. Existing rows get their names refreshed and are moved to
        /// that target prototype, and missing rows are created. One transaction covers every
        /// change.
        /// </summary>
        private static (List<object>, TypedHashtable<Guid, PrototypePackageInfo>) ProcessPrototypePackageInfos(DocumentFile file, ShortcutKey shortcutKey, HtmlPrototypeGenerator generator, bool isCustomLoginPrototype, bool isQuaratiaUser, Guid[] pagesToGenerate = null)
        {
            var pagesObjects = file.Document.GetAllPackageInfos().Where(info => info.PackageTypeName == "Quaratia:Page");
            var prototypePackageInfos = new TypedHashtable<Guid, PrototypePackageInfo>();

            var shortcutProtoConfigGuid = (shortcutKey.TargetPrototype.PrototypeConfigPkgId ?? file.Document.DefaultPrototypeConfigPackageId);
            using (var protoConfig = GetProtoConfig(shortcutKey.Shortcut, file, shortcutProtoConfigGuid, false, false, false))
            {
                var pkgIds = protoConfig.CurrentDocument.Sitemap.PageGuids;
                if (!protoConfig.GenerateAllPages)
                {
                    pkgIds = pkgIds.Intersect(protoConfig.EffectivePageIdsToGenerate).ToList();
                }
                pagesObjects = pagesObjects.Where(x => pkgIds.Contains(x.PackageId));
            }

            var pages = new List<object>();
            // The first child of the sitemap root is treated as the sitemap master. Guid.Empty is
            // used when this is not a login prototype.
            var thePageSitemapMaster = isCustomLoginPrototype ? file.Document.Sitemap.GetObjectAsGuidFromNode(file.Document.Sitemap.Tree.Children[0]) : Guid.Empty;
            using (var ns = Db.CreateSession())
            {
                using (var trans = ns.BeginTransaction())
                {
                    var packageInfos = PrototypePackageInfo.GetFromShortcut(shortcutKey, ns);

                    foreach (var prototypePackageInfo in packageInfos)
                    {
                        // For a login prototype every blank PrettyUrl is first reset to null, and
                        // the master is set back to "" below, so only the master ends up with "".
                        // These entities were loaded in the session, so the change is saved when
                        // the transaction commits.
                        if (isCustomLoginPrototype && prototypePackageInfo.PrettyUrl == "")
                            prototypePackageInfo.PrettyUrl = null;

                        prototypePackageInfos[prototypePackageInfo.PackageId] = prototypePackageInfo;
                    }

                    foreach (var pagesObj in pagesObjects)
                    {
                        //only the sitemap master is processed for a Login Prototype
                        if (isCustomLoginPrototype && !isQuaratiaUser && pagesObj.PackageId != thePageSitemapMaster)
                            continue;

                        if (pagesToGenerate != null && !pagesToGenerate.Contains(pagesObj.PackageId))
                        {
                            continue;
                        }
                        
                        // A page with no entry here is handled as new below, and its created row
                        // is added to the table.
                        var currentPrototypePackageInfo = prototypePackageInfos[pagesObj.PackageId];
                        
                        string pageFileName = GetPageFileName(generator, pagesObj.PackageId, file.Document);
                        // File names are stored in lower case, so the comparison below is made
                        // against the lowercased name.
                        if (pageFileName != null)
                            pageFileName = pageFileName.ToLowerInvariant();

                        if (currentPrototypePackageInfo != null)
                        {
                            if (currentPrototypePackageInfo.PageName != pagesObj.PackageName || currentPrototypePackageInfo.FileName != pageFileName) //if page name or page file name has changed update the prototype info
                            {
                                currentPrototypePackageInfo.PageName = pagesObj.PackageName;
                                currentPrototypePackageInfo.FileName = pageFileName;
                            }
                            
                            currentPrototypePackageInfo.PrototypeId = shortcutKey.TargetPrototype.Id; //make sure it is a mapped to the latest Prototype
                            if (isCustomLoginPrototype && currentPrototypePackageInfo.PackageId == thePageSitemapMaster)
                            {
                                currentPrototypePackageInfo.PrettyUrl = "";
                            }
                            // Update runs for every existing row, whether or not its names
                            // changed, because PrototypeId is always reassigned.
                            ns.Update(currentPrototypePackageInfo);
                        }
                        else
                        {
                            currentPrototypePackageInfo = new PrototypePackageInfo
                            {
                                PackageId = pagesObj.PackageId,
                                PageName = pagesObj.PackageName,
                                FileName = pageFileName,
                                ShortcutKey = shortcutKey,
                                PrototypeId = shortcutKey.TargetPrototype.Id
                            };
                            if (isCustomLoginPrototype && currentPrototypePackageInfo.PackageId == thePageSitemapMaster)
                            {
                                currentPrototypePackageInfo.PrettyUrl = "";
                            }
                            ns.Save(currentPrototypePackageInfo);
                            
                            prototypePackageInfos[pagesObj.PackageId] = currentPrototypePackageInfo;
                        }
                        
                        // Only pages that resolve to a file name are returned as descriptors, but
                        // rows are saved for every page either way.
                        if (pageFileName != null)
                        {
                            pages.Add(new
                            {
                                pagesObj.PackageId,
                                pagesObj.ShortId,
                                pagesObj.PackageName,
                                IsParentPage = true
                            });
                        }
                    }

                    trans.Commit();
                }
            }

            return (pages, prototypePackageInfos);
        }

        /// <summary>
        /// Uses the generator's map when a generator is given and the map holds the id. In every
        /// other case, and when reading the map throws (logged at debug level), the name is derived
        /// from the document.
        /// </summary>
        private static string GetPageFileName(HtmlPrototypeGenerator generator, Guid pageId, DesignDocument document)
        {
            try
            {
                if (generator != null && generator.PageIdToPageFileName != null && generator.PageIdToPageFileName.Contains(pageId))
                    return (string)generator.PageIdToPageFileName[pageId];
            }
            catch (Exception e)
            {
                Log.Debug("Error while getting page filename", e);
            }

            return HtmlPrototypeGenerator.GetPageFileNameFromId(document, pageId);
        }        

        private static void Generator_BeforeOpenBrowser(object sender, EventArgs e)
        {
            ((HtmlPrototypeGenerator)sender).CancelRequested = true;
        }
        

        /// <summary>
        /// Uploads a generated folder file by file, in parallel batches of MaxParallelNetworkOps,
        /// through Utility.BatchFuncWithRetries with 5 and 1000. Bundle mode uploads raw files to
        /// the content bucket, and the other mode routes each file through ProcessFileAsync. Local
        /// files are deleted only when asked, and folders are left in place.
        /// </summary>
        public static async Task Process(string targetGeneratedDir, string s3Prefix, bool useCompression, bool forBundleGen, bool deleteAfterUpload = false)
        {
            var sw = new Stopwatch();
            sw.Start();

            // ToArray materialises the lazy walk once, so the upload and the optional delete work
            // on the same list.
            var itemsToUpload = GetFilesToUpload(targetGeneratedDir, s3Prefix, false, true).ToArray();
            
            var maxParallelProcesses = AxConfig.Current.MaxParallelNetworkOps;
            
            using (var cts = new CancellationTokenSource())
            {
                if (forBundleGen)
                {
                    await Utility.Utility.BatchFuncWithRetries(ProcessBundleFileAsync, itemsToUpload,
                        maxParallelProcesses, cts, 5, 1000);
                }
                else
                {
                    await Utility.Utility.BatchFuncWithRetries(
                        (i) => ProcessFileAsync(i, useCompression),
                        itemsToUpload, maxParallelProcesses, cts, 5, 1000);
                }
            }

            if (deleteAfterUpload)
            {
                foreach (var item in itemsToUpload)
                {
                    File.Delete(item.Item1);
                }
            }
            
            sw.Stop();

            Log.Info("Process: {0,8} tasks in {1,4} s", itemsToUpload.Length, sw.ElapsedMilliseconds / 1000);
        }

        /// <summary>
        /// Walks depth-first, subfolders before files, building keys joined with "/". A file at
        /// "resources/css/a.css" gets "&lt;prefix&gt;/resources/css/a.css" and is flagged as a
        /// resource file. Only a top-level folder named exactly "resources", with case mattering
        /// here, sets the flag.
        /// </summary>
        private static IEnumerable<(string filePath, string s3Key, bool isResourceFile)> GetFilesToUpload(string dirPath, string s3Path, bool isResourcesDir, bool isRoot = false)
        {
            foreach (var subDir in Directory.GetDirectories(dirPath))
            {
                var subDirName = Path.GetFileName(subDir);
                var subStream = GetFilesToUpload(subDir, s3Path + "/" + subDirName,  isResourcesDir || (isRoot && subDirName == "resources"));
                foreach (var item in subStream)
                {
                    yield return item;
                }
            }

            foreach (var filePath in Directory.GetFiles(dirPath))
            {
                var fileName = Path.GetFileName(filePath);
                yield return (filePath, s3Path + "/" + fileName, isResourcesDir);
            }
        }

        private static Task ProcessBundleFileAsync((string filePath, string s3Key, bool isResourceFile) item)
        {
            return AxStorage.UploadFileAsync(new FileInfo(item.filePath).FullName, AxConfig.Current.S3ContentBucket, item.s3Key.ToLowerInvariant());
        }
        
        /// <summary>
        /// Rules are tried in order. An SVG with compression on goes gzipped to the static bucket,
        /// any other static extension goes raw to the static bucket, and an on-premises resource
        /// goes to the content bucket, gzipped when asked. Everything else is uploaded as processed
        /// text under "&lt;key&gt;.processed". The first three lowercase the key, and the processed
        /// path keeps its case.
        /// </summary>
        private static Task ProcessFileAsync((string filePath, string s3Key, bool isResourceFile) item, bool useCompression)
        {
            var info = new FileInfo(item.filePath);
            if (useCompression && info.Extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            {
                return UploadFile(info.FullName, AxConfig.Current.S3StaticBucket, item.s3Key.ToLowerInvariant(), true);
            }
            
            if (GenFunctions.STATIC_EXTENSIONS.Contains(info.Extension.ToLower()))
            {
                return AxStorage.UploadFileAsync(info.FullName, AxConfig.Current.S3StaticBucket, item.s3Key.ToLowerInvariant());
            }
            
            if (AxConfig.ON_PREM && item.isResourceFile)
            {
                return UploadFile(info.FullName, AxConfig.Current.S3ContentBucket, item.s3Key.ToLowerInvariant(), useCompression);
            }
            
            return UploadProcessedFileContent(info, AxConfig.Current.S3ContentBucket, item.s3Key, useCompression);
        }

        /// <summary>
        /// Static files return "". Other files are read as text and their asset paths are wrapped
        /// in markers. SVG paths tagged as generated images get [[__SVGURL__...]] and other quoted
        /// paths get [[__URL__...]]. Files whose extension is exactly ".css" also have bare
        /// url(...) references wrapped. For example, &lt;img src='img/a.svg'
        /// class='generatedImage'&gt; becomes src='[[__SVGURL__img/a.svg]]'.
        /// </summary>
        public static async Task<string> GetProcessedFileContent(FileInfo info)
        {
            if (GenFunctions.STATIC_EXTENSIONS.Contains(info.Extension.ToLower()))
                return string.Empty;
            
            string fileContent = string.Empty;
            using (StreamReader fileReader = info.OpenText())
            {
                fileContent = await fileReader.ReadToEndAsync();
            }

            Regex[] regexes = new Regex[] { SVG_PATTERN_1, SVG_PATTERN_2, SVG_PATTERN_3, PATTERN_1, PATTERN_2 };
            // Each pattern runs on the output of the one before. The SVG patterns come first, so
            // tagged SVG paths get the SVG marker before PATTERN_1 or PATTERN_2 can claim them.
            fileContent = regexes.Aggregate(fileContent, (current, pattern) => pattern.Replace(current, x =>
            {
                string url = x.Value;
                if (pattern == SVG_PATTERN_1 || pattern == SVG_PATTERN_2 || pattern == SVG_PATTERN_3)
                {
                    char boundingQuote = url[0];
                    // Drops the first and last characters, which are the quotes, and keeps any
                    // spaces inside them. 'a/b.png  ' becomes '[[__URL__a/b.png  ]]'.
                    string replacement = url.Substring(1, url.Length - 2);
                    return boundingQuote + "[[__SVGURL__" + replacement + "]]" + boundingQuote;
                }
                else
                {
                    char boundingQuote = url[0];
                    string replacement = url.Substring(1, url.Length - 2);
                    return boundingQuote + "[[__URL__" + replacement + "]]" + boundingQuote;
                }
            }));

            if (info.Extension == ".css")
            {
                fileContent = PATTERN_3.Replace(fileContent, x =>
                {
                    string url = x.Value;
                    // Removes the four characters of "url(" and the closing ")", so
                    // url(img/bg.png) becomes url([[__URL__img/bg.png]]).
                    string replacement = url.Substring(4, url.Length - 5);
                    return "url([[__URL__" + replacement + "]])";
                });
            }

            return fileContent;
        }
        
        /// <summary>
        /// Always uploads under "&lt;original key&gt;.processed". Static files produce "" here, so
        /// they are uploaded as a single space.
        /// </summary>
        private static async Task UploadProcessedFileContent(FileInfo info, string bucket, string originalS3Path, bool useCompression)
        {
            
            var contents = await GetProcessedFileContent(info);
            
            var key = originalS3Path + ".processed";
            if (string.IsNullOrEmpty(contents))
            {
                contents = " "; //make sure weren't using a length less than 1 requirement here
            }

            if (useCompression)
            {
                using (MemoryStream compressedStream = new MemoryStream())
                using (MemoryStream sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(contents)))
                {
                    _Compressor.Compress(sourceStream, compressedStream);

                    await AxStorage.UploadStreamToFileAsync(compressedStream, bucket, key);
                }
            }
            else
            {
                await AxStorage.UploadStringToFileAsync(contents, bucket, key); //don't use compression in content processed files because we apply async logic depending on the file ending
            }
        }
        
        /// <summary>
        /// With compression, the whole gzipped file is built in memory before upload, so memory use
        /// grows with the compressed size.
        /// </summary>
        private static async Task UploadFile(string fileName, string bucket, string key, bool useCompression)
        {
            if (useCompression)
            {
                using (var compressedStream = new MemoryStream())
                {
                    using (var fileStream = File.OpenRead(fileName))
                    {
                        _Compressor.Compress(fileStream, compressedStream);
                    }

                    await AxStorage.UploadStreamToFileAsync(compressedStream, bucket, key);
                }
            }
            else
            {
                await AxStorage.UploadFileAsync(fileName, bucket, key); //should stay without compression
            }
        }

        /// <summary>
        /// Makes numRetries + 1 attempts and sleeps the thread between them. With 3 retries and 100
        /// ms, the waits are 100, 200 and 400 ms, and the fourth failure is rethrown. Zero or
        /// negative retries allow one attempt, and a timeout of zero or less never sleeps.
        /// </summary>
        public static async Task RetryAction(Func<Task> action, int numRetries, int retryTimeout, bool scaleTimeout = true)
        {
            if (action == null)
                throw new ArgumentNullException("action");

            do
            {
                try
                {
                    await action();
                    break; // success!
                }
                catch
                {
                    if (numRetries <= 0)
                        throw; // don't retry anymore, just fail

                    if (retryTimeout > 0)
                    {
                        Thread.Sleep(retryTimeout);
                        if (scaleTimeout)
                            retryTimeout <<= 1;
                    }
                }
            } while (numRetries-- > 0);
        }

        /// <summary>
        /// Downloads every listed package from a single revision. Each object key under
        /// "&lt;S3TripletBasePath&gt;/&lt;revision&gt;/&lt;id without hyphens&gt;" is listed with
        /// retries and mapped to a local path by removing that prefix. For example,
        /// "base/7/abc.../pages/p.json" lands at "&lt;targetDir&gt;/abc.../pages/p.json".
        /// </summary>
        private static async Task DownloadPackages(ShortcutKey shortcut, int revisionNum, IEnumerable<Guid> packageIds, string targetDir, bool metadataGen)
        {
            var s3Prefix = shortcut.Repository.S3TripletBasePath + "/";
            foreach (var packageId in packageIds)
            {
                var packageFileKey = packageId.ToString("N");
                var packageFullKey = s3Prefix + revisionNum.ToString() + "/" + packageFileKey;
                IList<string> filesToDownload = await Utility.Utility.RetryFunc(() => AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.VersionsDataBucket, packageFullKey), 5, 1000);
                foreach (var file in filesToDownload)
                {
                    var outputFilePath = file.Replace(packageFullKey, "");
                    if (outputFilePath.StartsWith("/")) outputFilePath = outputFilePath.Substring(1);

                    await DownloadFilePreCachedLocally(Path.Combine(targetDir, packageFileKey, outputFilePath), file, AxConfig.Current.VersionsDataBucket);
                }
            }
        }

        /// <summary>
        /// Each package uses its own revision from the manifest, and packages the manifest does not
        /// list are skipped. Key listings are remembered in _CachedPackageFiles, so the same
        /// package at the same revision is listed once per process.
        /// </summary>
        private static async Task DownloadPackages(ShortcutKey shortcut, IEnumerable<Guid> packageIds, Manifest teamManifest, string targetDir, bool metadataGen)
        {
            var s3Prefix = shortcut.Repository.S3TripletBasePath + "/";
            foreach (var packageId in packageIds)
            {
                var keyInfo = teamManifest.GetKeyInfo(packageId);
                if (keyInfo != null)
                {
                    var revisionNum = keyInfo.Revision;
                    var packageFileKey = packageId.ToString("N");
                    var packageFullKey = s3Prefix + revisionNum.ToString() + "/" + packageFileKey;
                    if (!_CachedPackageFiles.TryGetValue(packageFullKey, out IList<string> filesToDownload))
                    {
                        filesToDownload = await Utility.Utility.RetryFunc(() => AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.VersionsDataBucket, packageFullKey), 5, 1000);
                        _CachedPackageFiles[packageFullKey] = filesToDownload;
                    }

                    foreach (var file in filesToDownload)
                    {
                        var outputFilePath = file.Replace(packageFullKey, "");
                        if (outputFilePath.StartsWith("/")) outputFilePath = outputFilePath.Substring(1);

                        await DownloadFilePreCachedLocally(Path.Combine(targetDir, packageFileKey, outputFilePath), file, AxConfig.Current.VersionsDataBucket);
                    }
                }
            }
        }
        
        /// <summary>
        /// Makes sure a cached copy exists under CacheDirectory, then copies it to the target. An
        /// existing target file is left as it is. The cache file is opened with FileShare.ReadWrite
        /// so other readers and writers of the same file are not blocked.
        /// </summary>
        public static async Task DownloadFilePreCachedLocally(string targetFilePath, string sourceFileKey, string bucket, CancellationTokenSource cts = null)
        {
            var cachedFilePath = Path.Combine(CacheDirectory, sourceFileKey);
            if (!File.Exists(cachedFilePath))
            {
                await CacheFileLocally(sourceFileKey, bucket, cts);
            }
            
            var targetFile = new FileInfo(targetFilePath);
            // DirectoryName is null for a root path, and the folder is created only when it is not
            // null.
            if (targetFile.DirectoryName is object && !Directory.Exists(targetFile.DirectoryName))
            {
                Directory.CreateDirectory(targetFile.DirectoryName);
            }

            if (!targetFile.Exists)
            {
                using (var cachedFile = new FileStream(cachedFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var targetFileOutputStream = new FileStream(targetFilePath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    await cachedFile.CopyToAsync(targetFileOutputStream);
                }
            }
        }
        
        /// <summary>
        /// Returns at once when the cached file already exists. Otherwise it downloads the whole
        /// object into memory with retries, using the cancellable variant when a token source is
        /// given, and writes it to the cache path.
        /// </summary>
        public static async Task CacheFileLocally(string sourceFileKey, string bucket, CancellationTokenSource cts = null)
        {
            var fileInfo = new FileInfo(Path.Combine(CacheDirectory, sourceFileKey));
            if (fileInfo.Exists)
            {
                return;
            }

            if (fileInfo.DirectoryName is object && !Directory.Exists(fileInfo.DirectoryName))
            {
                Directory.CreateDirectory(fileInfo.DirectoryName);
            }
            
            MemoryStream memoryStream;
            if (cts == null)
            {
                (memoryStream, _) = await Utility.Utility.RetryFunc(async () => await AxStorage.DownloadFileToStreamAsync(bucket, sourceFileKey), 5, 1000);
            }
            else
            {
                (memoryStream, _) = await Utility.Utility.RetryFuncCancellable(async () => await AxStorage.DownloadFileToStreamAsyncCancellable(bucket, sourceFileKey, cts.Token), cts.Token, 5, 1000);
            }

            using (var fs = File.Create(fileInfo.FullName))
            using (var inStream = memoryStream)
            {
                await inStream.CopyToAsync(fs);
            }
            
            memoryStream.Dispose();
        }

        public static string GetTemplateResourceContent(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Picks the first embedded resource whose name ends with the given name, so
            // "loading-page-template.html" matches "Ns.Templates.loading-page-template.html". If
            // nothing matches, resName is null and GetManifestResourceStream throws
            // ArgumentNullException. The empty-string return is reached only when a matched name
            // yields no stream.
            var resName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(resourceName));
            using (Stream stream = assembly.GetManifestResourceStream(resName))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            return String.Empty;
        }
        
        

        /// <summary>
        /// The operating system id of this process. It prefixes temp folder names so that
        /// concurrent processes on one machine stay apart, and it is passed to child processes as
        /// parentproc.
        /// </summary>
        public static int GetProcessId()
        {
            return Environment.ProcessId;
        }
        
        private static int GetDummyProcId()
        {
            if (!_DummyProcId.HasValue)
            {
                var rand = new Random();
                _DummyProcId = rand.Next(0, 5000000);
            }
            return _DummyProcId.Value;
        }
    }
}
