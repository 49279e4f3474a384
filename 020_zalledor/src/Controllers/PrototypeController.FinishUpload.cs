/*
 * Finishes an upload: after checking a shared security token, it resolves the shortcut to its
 * target prototype and builds a zip through ZipCreator. If a generation manifest exists, each page
 * name is mapped to a storage prefix derived from its prototype ID and passed to ZipCreator.
 * Bundle-generation prototypes are zipped through GenerateBundleZip; other prototypes release the
 * database session first and then zip directly.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using System.Net.Http;
using System.Linq;

namespace zalledor.Controllers
{
    [DisableViewResultOverride]
    public partial class PrototypeController : JsonpController
    {
        private enum ProcessedUrlType
        {
            PublicEdgeCached,
            StaticResource,
            AppStaticResource,
        }
        private enum ShortcutType
        {
            Regular,
            AxshareLogin,
            PrototypeLogin
        };

        [HttpPost]
        public async Task<ActionResult> FinishUpload(string securityToken, string shortcut, bool useZipToCompress)
        {
            // A token mismatch returns null rather than an error status, and this check runs
            // before any database lookup.
            if (AxConfig.Current.SecurityToken != securityToken)
                return null;

            ShortcutKey shortcutKey = ShortcutKey.GetFromShortcut(shortcut, _DbSessionManager.Current());
            GenerationManifest manifest = await GetManifestIfExists(shortcutKey, shortcutKey.TargetPrototype);

            // This stays null when there is no manifest, so ZipCreator then gets no per-page base
            // paths.
            Dictionary<string, string> prototypeCachingBasePaths = manifest?.PageNameToProtoId.ToDictionary(
                x => x.Key,
                x => GetS3PrefixForProtoID(x.Value)
            );

            ZipCreator zipCreator = new ZipCreator(_HttpClientFactory.CreateClient(), shortcutKey, useZipToCompress, prototypeCachingBasePaths);
            // Only the direct path below calls Cleanup before zipping.
            if (GenFunctions.UseBundleGen(shortcutKey.TargetPrototype))
            {
                await GenerateBundleZip(shortcutKey, zipCreator);
            }
            else
            {
                // cleanup DB session & connection(if any) to avoid holding DB connection while the program copies files
                _DbSessionManager.Cleanup();
                await zipCreator.CreateZipAsync(false);
            }

            // Success is reported only after the awaited zip work on either path completes.
            return Json(new ResponseObject{
                success = true,
            });
        }
    }
}
