/*
 * Builds the page list for a shared project. It resolves the project from the shortcut's id and
 * loads its artboards. For each artboard it fetches the asset manifest and turns the artboard's
 * two image paths into CDN URLs used as thumbnails. Artboards are handled in groups of BATCH_SIZE,
 * with each group run concurrently. The collected pages are then ordered against the artboard id
 * sequence before they are returned.
 */
using System.Collections.Concurrent;
using ValdeRo.Config.Utils.Linq;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using ValdeRo.Shared.Models;
using ValdeRo.Shared.Models.Expo;
using zalledor.Controllers;
using zalledor.Infrastructure;
using zalledor.Utils;

namespace zalledor.Services;

public class PagesSketchProvider : IPagesProvider
{
    /// <summary>
    /// With 23 artboards the loop runs chunks of 10, 10 and 3. Every task in a chunk finishes
    /// before the next chunk starts, so at most 10 manifest lookups are in flight at once.
    /// </summary>
    private const int BATCH_SIZE = 10;
    private readonly IHttpContextAccessor _HttpContextAccessor;
    private readonly DbDapper _Db;
    private readonly Current _Current;

    public PagesSketchProvider(DbDapper dbDapper, IHttpContextAccessor httpContextAccessor, Current current)
    {
        _HttpContextAccessor = httpContextAccessor;
        _Db = dbDapper;
        _Current = current;
    }

    public async Task<List<ProjectPage>> GetPagesAsync(ShortcutKey shortcut)
    {
        var project = await ExpoProject.GetByShortcut(_Db, (Guid) shortcut.Id);

        var artboards = await ExpoArtboard.GetByProject(_Db, project.Id, false);
        // A concurrent bag is needed because the tasks of one batch add to it at the same time. It
        // keeps no insertion order.
        var pages = new ConcurrentBag<ProjectPage>();

        // Process in batches to limit memory pressure and connection usage
        foreach (var batch in artboards.Chunk(BATCH_SIZE))
        {
            var tasks = batch.Select(async artboard =>
            {
                var am = await Artboard.GetArtboardAssetManifest(project.Id, artboard.Id, artboard.CurrentRevisionNumber);
                var fullScreenPath = ExpoController.GetExpoImagePath(project.Id, shortcut.Shortcut, artboard.Id, artboard.CurrentRevisionNumber, am.ArtboardAsset, false);
                var retinaHalfScreenPath = ExpoController.GetExpoImagePath(project.Id, shortcut.Shortcut, artboard.Id, artboard.CurrentRevisionNumber, am.ArtboardAsset, true);

                var responsiveImages = new List<ResponsiveImage>();
                
                // The half-size retina image is added ahead of the full-size one, so Thumbnails
                // lists it first. A path that comes back null or empty is left out, which can
                // leave the list empty.
                if (!string.IsNullOrEmpty(retinaHalfScreenPath))
                {
                    var retinaUrl = _HttpContextAccessor.HttpContext!.NormalizeUrl(_Current.ProjectResxCdnBaseUrl + retinaHalfScreenPath);
                    responsiveImages.Add(new ResponsiveImage(retinaUrl));
                }
                
                if (!string.IsNullOrEmpty(fullScreenPath))
                {
                    var url = _HttpContextAccessor.HttpContext!.NormalizeUrl(_Current.ProjectResxCdnBaseUrl + fullScreenPath);
                    responsiveImages.Add(new ResponsiveImage(url));
                }
                
                pages.Add(new ProjectPage() {Id = artboard.Id.ToString(), Name = artboard.Name, OriginalId = artboard.Id, Thumbnails = responsiveImages});
            });
            await Task.WhenAll(tasks);
        }

        // Pages land in the bag in whatever order their tasks complete. They are therefore ordered
        // by OriginalId against the artboard ids as loaded.
        var prioritizedOrderedList = artboards.Select(c => c.Id);
        return pages.OrderBySequence(prioritizedOrderedList, page => page.OriginalId).ToList();
    }
}
