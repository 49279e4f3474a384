using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Quaratia.DocumentModel.Generators;
using Quaratia.DocumentModel.Saving;
using Quaratia.Generators.Generators;
using ValdeRo.Model.NH;
using Newtonsoft.Json;

namespace ValdeRo.Generator
{
    public static partial class PrototypeGenerator
    {
        /// <summary>
        /// Lists the pages the configuration generates, in sitemap order, and writes them to
        /// pages.json in the target folder: id, short id, name, and whether a thumbnail was written
        /// to the thumbnails folder as "&lt;short id&gt;.png".
        /// </summary>
        private static async Task<List<object>> ExtractPages(string targetGeneratedDir, HtmlPrototypeGeneratorConfiguration protoConfig, DocumentFile file)
        {
            var pages = new List<object>();
            foreach (var pageId in protoConfig.EffectivePageIdsToGenerate)
            {
                var info = file.Document.GetPackageInfo(pageId);
                if (info == null || info.PackageTypeName != "Quaratia:Page")
                {
                    continue;
                }

                var hasThumbnail = File.Exists(Path.Combine(targetGeneratedDir, THUMBNAILS_FOLDER, info.ShortId + ".png"));
                pages.Add(new { Id = info.PackageId, info.ShortId, Name = info.PackageName, HasThumbnail = hasThumbnail });
            }

            Directory.CreateDirectory(targetGeneratedDir);
            await File.WriteAllTextAsync(Path.Combine(targetGeneratedDir, PAGES_NAME), JsonConvert.SerializeObject(pages));
            return pages;
        }

        /// <summary>
        /// Bundle generation in this process: the sitemap-only bundle, then one bundle per page the
        /// configuration generates, each rendered and uploaded as the parallel generation does it.
        /// </summary>
        private static async Task GeneratePagesAndBundles(DocumentFile file, HtmlPrototypeGenerator generator, HtmlPrototypeGeneratorConfiguration protoConfig, ShortcutKey shortcutKey, Prototype prototype, string targetGeneratedDir, string genTempDir, bool isSinglePageGenerationAllowed, User user, Dictionary<Guid, PrototypePackageInfo> currentDbPackages)
        {
            await GenerateAndBundleSitemapOnly(targetGeneratedDir, protoConfig, generator, file, shortcutKey, prototype);

            // Each page's run narrows PageIdsToGenerate to that page; the caller reads the chosen
            // pages again afterwards.
            var pageIdsToGenerate = protoConfig.PageIdsToGenerate;
            foreach (var pageId in protoConfig.EffectivePageIdsToGenerate.ToList())
            {
                currentDbPackages.TryGetValue(pageId, out var dbPageInfo);

                string targetDir = Path.Combine(targetGeneratedDir, pageId.ToString("N"));
                protoConfig.DestinationFolder = targetDir;

                await GenerateSinglePage(shortcutKey, prototype, pageId, null, targetDir, genTempDir, file, generator, protoConfig, user, null, dbPageInfo, isSinglePageGenerationAllowed);
            }
            protoConfig.PageIdsToGenerate = pageIdsToGenerate;
            protoConfig.DestinationFolder = targetGeneratedDir;
        }
    }
}
