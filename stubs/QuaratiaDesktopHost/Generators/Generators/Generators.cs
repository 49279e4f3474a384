// Stand-in for the desktop application's HTML prototype generator and its configuration (not in this
// repository), as part 011 drives it: a configuration loaded for a document keeps the settings 011
// sets; the generator names each page's file after the page and writes a plain HTML file for each page
// it is asked for (and a sitemap file) into the configuration's destination folder. The real
// generator's rendering is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Generators;
using Quaratia.DocumentModel.Saving;
using Quaratia.Linq.Collections;

namespace Quaratia.DocumentModel.Generators
{
    public partial class WebFont
    {
        public string Text { get; set; }

        /// <summary>True when Text is an @font-face rule itself, false when it is the URL of a stylesheet.</summary>
        public bool FontFace { get; set; }

        public bool Disabled { get; set; }
    }

    public partial class HtmlPrototypeGeneratorConfiguration : IDisposable
    {
        public Guid Id { get; set; }

        public DesignDocument CurrentDocument { get; private set; }

        public string DestinationFolder { get; set; }

        public string PrototypeId { get; set; }

        public bool GenerateAllPages { get; set; } = true;

        public List<Guid> PageIdsToGenerate { get; set; } = new List<Guid>();

        /// <summary>The sitemap's pages when all are generated, else the chosen ones.</summary>
        public List<Guid> EffectivePageIdsToGenerate => GenerateAllPages ? CurrentDocument.Sitemap.PageGuids : PageIdsToGenerate.ToList();

        public bool AssignFilenameToAllPages { get; set; }

        public bool IncludeWebFonts { get; set; }

        public List<WebFont> WebFonts { get; } = new List<WebFont>();

        public bool UseQuaratiaHandwritingWebFont { get; set; }

        public string QuaratiaHandwritingTag { get; set; }

        public bool IsValdero { get; set; }

        public bool LoadFeedbackPlugin { get; set; }

        public bool AllowBasicLinksInHtml { get; set; }

        public bool OptimizePng { get; set; }

        public int OptimizePngLevel { get; set; }

        public int OptimizePngParallelism { get; set; }

        public void SetParentDocument(DesignDocument document)
        {
            CurrentDocument = document;
        }

        public void Dispose()
        {
        }
    }
}

namespace Quaratia.Client.Generators
{
    public static partial class Generator
    {
        /// <summary>A fresh configuration of the document (the stand-in keeps no stored configurations).</summary>
        public static object LoadConfiguration(DocumentFile file, Guid configurationId)
        {
            var config = new HtmlPrototypeGeneratorConfiguration { Id = configurationId };
            config.SetParentDocument(file.Document);
            return config;
        }
    }
}

namespace Quaratia.Generators.Generators
{
    public partial class GenerationResult
    {
        public Exception Error { get; set; }
    }

    public partial class HtmlPrototypeGenerator
    {
        private readonly HtmlPrototypeGeneratorConfiguration _Config;

        public HtmlPrototypeGenerator(HtmlPrototypeGeneratorConfiguration config)
        {
            _Config = config;
        }

        public event EventHandler BeforeOpenBrowser;

        public bool CancelRequested { get; set; }

        /// <summary>Page id to page file name (without extension) of the pages written so far.</summary>
        public Hashtable PageIdToPageFileName { get; } = new Hashtable();

        /// <summary>The page's name with the characters a file name cannot hold replaced; null for an unknown page.</summary>
        public static string GetPageFileNameFromId(DesignDocument document, Guid pageId)
        {
            var name = document.GetPackageInfo(pageId)?.PackageName;
            if (name == null)
                return null;
            foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { ' ', '\\', '/', ':', '*', '?', '"', '<', '>', '|' }))
                name = name.Replace(c, '_');
            return name;
        }

        public GenerationResult Generate(DocumentFile file, AxSet<Guid> packagesToGenerate, Dictionary<string, string> fontLookup)
        {
            try
            {
                GenerateOnlySitemap(file);
                var pageIds = _Config.EffectivePageIdsToGenerate.Where(id => packagesToGenerate == null || packagesToGenerate.Contains(id));
                foreach (var pageId in pageIds.ToList())
                    WritePage(file.Document, pageId);
                BeforeOpenBrowser?.Invoke(this, EventArgs.Empty);
                return new GenerationResult();
            }
            catch (Exception e)
            {
                return new GenerationResult { Error = e };
            }
        }

        public GenerationResult GenerateSitemapAndPage(DocumentFile file, Page page, bool openBrowser, Dictionary<string, string> fontLookup)
        {
            try
            {
                GenerateOnlySitemap(file);
                WritePage(file.Document, page.PackageId);
                return new GenerationResult();
            }
            catch (Exception e)
            {
                return new GenerationResult { Error = e };
            }
        }

        /// <summary>Writes data/sitemap.js: the sitemap's pages with their file names.</summary>
        public void GenerateOnlySitemap(DocumentFile file)
        {
            var dataDir = Path.Combine(_Config.DestinationFolder, "data");
            Directory.CreateDirectory(dataDir);
            var entries = file.Document.Sitemap.PageGuids.Select(id => $"{{\"id\":\"{id:N}\",\"url\":\"{GetPageFileNameFromId(file.Document, id)}.html\"}}");
            File.WriteAllText(Path.Combine(dataDir, "sitemap.js"), "var sitemap = [" + string.Join(",", entries) + "];");
        }

        private void WritePage(DesignDocument document, Guid pageId)
        {
            var fileName = GetPageFileNameFromId(document, pageId);
            if (fileName == null)
                return;
            PageIdToPageFileName[pageId] = fileName;
            Directory.CreateDirectory(_Config.DestinationFolder);
            var title = WebUtility.HtmlEncode(document.GetPackageInfo(pageId).PackageName);
            File.WriteAllText(Path.Combine(_Config.DestinationFolder, fileName + ".html"),
                $"<html><head><title>{title}</title><script src=\"data/sitemap.js\"></script></head><body></body></html>");
        }
    }

    public static partial class SearchIndexFunctions
    {
        /// <summary>Index of the widget-text fragment kind in the search model's fragment types.</summary>
        private const int WIDGET_TEXT = 3;

        /// <summary>The texts of the page's objects, each as a widget-text fragment.</summary>
        public static IEnumerable<(int type, string text)> GetSearchMap(DocumentFile file, Guid pageId)
        {
            var page = file.LoadPackage(pageId, "Quaratia:Page") as PageFragment;
            if (page == null)
                return Enumerable.Empty<(int, string)>();
            return page.Diagram.ObjectsOfType<DiagramObject>(false, true, true)
                .Where(o => !string.IsNullOrEmpty(o.Text))
                .Select(o => (WIDGET_TEXT, o.Text))
                .ToList();
        }
    }
}

