/*
 * Builds a project's page list from the prototype's processed pages.json in storage, marking pages
 * whose generation failed and giving the others their CDN thumbnail URL. The file is read as text
 * or decompressed first, depending on the prototype's resource directory version. Pages are
 * matched by id against a PPI set from the CloudFront cache when that cache is enabled, otherwise
 * from CachedPpiBag. Prototypes older than RP9 return an empty list before any download.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Infrastructure;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace zalledor.Services
{
    public class PagesRpProvider : IPagesProvider
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly IHttpContextAccessor _HttpContextAccessor;
        private readonly ICompression _Compressor;
        private readonly CloudfrontPrototypeCacheService _CloudfrontPrototypeCache;
        private readonly Current _Current;
        private const string THUMBNAILS_FOLDER = "thumbnails";
        private const string PAGES_NAME = "pages.json";

        public PagesRpProvider(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor,
            ICompression compressor, CloudfrontPrototypeCacheService cloudfrontPrototypeCache, Current current)
        {
            _DbSessionManager = dbSessionManager;
            _HttpContextAccessor = httpContextAccessor;
            _Compressor = compressor;
            _CloudfrontPrototypeCache = cloudfrontPrototypeCache;
            _Current = current;
        }

        public async Task<List<ProjectPage>> GetPagesAsync(ShortcutKey shortcutKey)
        {
            var session = _DbSessionManager.Current();
            var httpContext = _HttpContextAccessor.HttpContext;
            // Example: with prefix P the key is P/pages.json.processed.
            var s3KeyPagesPath = $"{shortcutKey.TargetPrototype.S3ResourcePrefix}/{PAGES_NAME}.processed";
            var isUpdatedRp = shortcutKey.TargetPrototype.IsRp9OrGreater;
            string pagesContent = string.Empty;
            var useCompression = CompressionUtils.UseCompression(shortcutKey.TargetPrototype.ResourceDirVersion);

            // This check comes after the key and compression flag are computed but before any
            // download.
            if (!isUpdatedRp) return new List<ProjectPage>();

            if (!useCompression)
            {
                // The download is wrapped in Utility.RetryFunc with a count of 5.
                var pagesContentTmp = await Utility.RetryFunc(() => 
                        AxStorage.DownloadFileToStringAsync(AxConfig.Current.S3ContentBucket, s3KeyPagesPath), 5);

                pagesContent = pagesContentTmp;
            }
            else
            {
                // The second tuple item is ignored. The stream is decompressed into memory and
                // disposed right after.
                var (s3ObjectStream, _) = await Utility.RetryFunc(() =>
                    AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ContentBucket, s3KeyPagesPath),
                    5);

                using (var unzippedStream = new MemoryStream())
                {
                    _Compressor.Decompress(s3ObjectStream, unzippedStream);
                    s3ObjectStream.Dispose();

                    using (var streamReader = new StreamReader(unzippedStream, Encoding.UTF8))
                    {
                        pagesContent = streamReader.ReadToEnd();
                    }
                }
            }

            // Each entry's Id is matched to a PPI package id, and its ShortId is both the page id
            // and the thumbnail file name.
            var pInfos = JsonConvert.DeserializeObject<List<PagesField>>(pagesContent);

            // The ?? falls back to CachedPpiBag both when the CloudFront cache is off and when it
            // returns null for this prototype.
            var ppis = (AxConfig.Current.UseCloudfrontPrototypeCache 
                ? await _CloudfrontPrototypeCache.GetPpisForProto(httpContext, shortcutKey, shortcutKey.TargetPrototype) : null) ?? 
                       CachedPpiBag.GetForPrototype(shortcutKey, shortcutKey.TargetPrototype, session);

            var ret = new List<ProjectPage>();

            foreach (var p in pInfos)
            {
                var projectPage = new ProjectPage()
                {
                    Id = p.ShortId,
                    OriginalId = p.Id,
                    Name = p.Name,
                    Thumbnails = new List<ResponsiveImage>(),
                    FailedToGenerate = false
                };

                // A page with no matching PPI keeps FailedToGenerate false; with a match, it is
                // true when GenerationFailedTimestamp is set.
                var ppi = ppis.GetByPackageId(p.Id);
                if (ppi != null)
                {
                    projectPage.FailedToGenerate = ppi.GenerationFailedTimestamp != null;
                }
                
                // Example: ShortId ab12 with HasThumbnail gives key P/thumbnails/ab12.png and URL
                // {cdn}/gsc/{shortcut}/P/thumbnails/ab12.png, normalized against the request.
                // Failed or thumbnail-less pages keep an empty Thumbnails list.
                if (projectPage.FailedToGenerate == false && p.HasThumbnail)
                {
                    var thumbnailUrlPath = $"{THUMBNAILS_FOLDER}/{p.ShortId}.png";
                    var s3Key = $"{shortcutKey.TargetPrototype.S3ResourcePrefix}/{thumbnailUrlPath}";
                    var thumbnailLocalUrl = httpContext.NormalizeUrl($"{_Current.ProjectResxCdnBaseUrl}/gsc/{shortcutKey.Shortcut}/{s3Key}");

                    projectPage.Thumbnails.Add(new ResponsiveImage(thumbnailLocalUrl));
                }

                ret.Add(projectPage);
            }

            return ret;
        }

        /// <summary>
        /// Shape of one pages.json entry as Json.NET reads it; other properties in the file are
        /// ignored.
        /// </summary>
        private class PagesField
        {
            public Guid Id { get; set; }
            public string ShortId { get; set; }
            public string Name { get; set; }
            public bool HasThumbnail { get; set; }
        }
    }
}
