/*
 * Moves prototype cache payloads through a CloudFront-style cache URL.
 * GetBundledFilePositionToCache builds a 16-byte offset/length record that GetBundledFilePosition
 * decodes. GetPpisToCache serializes a CachedPpiBag with MessagePack and LZ4, and GetPpisForProto
 * reads it back with the same compression. When a fetched bag is older than the shortcut or
 * prototype timestamps, its path is queued in a concurrent dictionary. A timer started in
 * StartAsync drains that queue once per interval into a single invalidation call, StopAsync halts
 * the timer, and Dispose releases it.
 */
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ValdeRo.Model.NH.Caching;
using MessagePack;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;

namespace zalledor.Services
{
    public class CloudfrontPrototypeCacheService : IHostedService, IDisposable
    {
        readonly IHttpClientFactory _HttpClientFactory;
        /// <summary>
        /// Used both as the first delay and as the repeat period, so a stale path waits up to about
        /// one minute before it is invalidated.
        /// </summary>
        static readonly TimeSpan PPI_INVALIDATION_BATCH_INTERVAL = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Serves as a concurrent set: the keys are paths and the bool is ignored. Because TryAdd
        /// collapses duplicates, a path queued many times within one interval is invalidated only
        /// once.
        /// </summary>
        readonly ConcurrentDictionary<string, bool> _PendingPpiInvalidations = new();
        /// <summary>
        /// Stays null until StartAsync runs, which is why StopAsync and Dispose use
        /// null-conditional calls.
        /// </summary>
        Timer _PpiInvalidationTimer;

        public CloudfrontPrototypeCacheService(IHttpClientFactory httpFactory)
        {
            _HttpClientFactory = httpFactory;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _PpiInvalidationTimer = new Timer(ProcessPpiInvalidations, null, PPI_INVALIDATION_BATCH_INTERVAL, PPI_INVALIDATION_BATCH_INTERVAL);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stops any further callbacks but keeps the timer object, so Dispose is still needed
            // to release it.
            _PpiInvalidationTimer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _PpiInvalidationTimer?.Dispose();
        }

        /// <summary>
        /// Returns null only on a 404 from the cache and rethrows every other failure. On success,
        /// the first 16 bytes are read as two Int64 values (offset, then length) in native byte
        /// order, the layout written by GetBundledFilePositionToCache.
        /// </summary>
        public async Task<(long, long)?> GetBundledFilePosition(HttpContext context, ShortcutKey shortcutKey, string s3BundleBucket, string path)
        {
            string cloudfrontUrl = HostUrlFunctions.GetCloudfrontCacheUrl(context);
            var getBfPositionUrl = context.NormalizeUrl($"{cloudfrontUrl}/gfp/{shortcutKey.Shortcut}/{s3BundleBucket}");
            var queryValues = new Dictionary<string, string>
            {
                ["path"] = path
            };

            getBfPositionUrl = QueryHelpers.AddQueryString(getBfPositionUrl, queryValues);

            var client = _HttpClientFactory.CreateClient();

            byte[] bytesResponse = null;

            try
            {
                var response = await client.GetAsync(getBfPositionUrl);

                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadAsByteArrayAsync();
                bytesResponse = result;
            }
            catch (Exception e)
            {
                // EnsureSuccessStatusCode throws an HttpRequestException carrying the status code,
                // which is how a 404 is told apart from other errors here.
                if (e is HttpRequestException { StatusCode: HttpStatusCode.NotFound })
                {
                    return null;
                }

                throw;
            }

            // If the response is shorter than 16 bytes, these reads throw instead of returning a
            // position.
            var bundledFileOffset = BitConverter.ToInt64(bytesResponse, 0);
            var bundledFileLength = BitConverter.ToInt64(bytesResponse, sizeof(long));

            return new ValueTuple<long, long>(bundledFileOffset, bundledFileLength);
        }

        /// <summary>
        /// Downloads bundleinfo.binf for the bucket and parses it with GenFunctions. It then looks
        /// up "bucket/path" case-insensitively and packs the match into 16 bytes. It returns null
        /// when the listing is empty or has no entry for the path.
        /// </summary>
        public async Task<byte[]> GetBundledFilePositionToCache(HttpContext context, ShortcutKey shortcutKey, string s3BundleBucket, string path)
        {
            var bundleInfoPath = $"{s3BundleBucket}/bundleinfo.binf";
            var staticContentUrl = HostUrlFunctions.GetStaticContentUrl(context);
            var bundleInfoUrl = context.NormalizeUrl($"{staticContentUrl}/gbf/{bundleInfoPath}");
            var queryValues = new Dictionary<string, string>
            {
                ["token"] = PrototypeUtil.GenerateToken(bundleInfoPath),
                ["ondemand"] = (shortcutKey.TargetPrototype.IsSinglePage()).ToString(),
                ["waitForContent"] = false.ToString(),
            };

            bundleInfoUrl = QueryHelpers.AddQueryString(bundleInfoUrl, queryValues);

            var client = _HttpClientFactory.CreateClient();

            // Fetch the bundleinfo.binf for the given bundle
            string bundleInfoResponse = await client.GetStringAsync(bundleInfoUrl);

            if (String.IsNullOrEmpty(bundleInfoResponse))
            {
                return null;
            }

            var filePositions = new List<(string, (long, long))>();
            var files = GenFunctions.GetFiles(bundleInfoResponse);
            GenFunctions.GetFilePositions(files, s3BundleBucket, filePositions);

            var fullPath = $"{s3BundleBucket}/{path}";

            // Retrieve the file position for the specific path
            var foundPosition = filePositions.Find(x => x.Item1.Equals(fullPath, StringComparison.OrdinalIgnoreCase));

            // Early exit for not found
            if (foundPosition.Item1 == null)
            {
                Log.Error("Unable to find file position for file " + fullPath);
                return null;
            }

            var (filePosition, fileLength) = foundPosition.Item2;

            // Create allocated byte array to return
            var bytes = new byte[sizeof(long) * 2];
            // Example: offset 1024 and length 300 put the bytes of 1024 at indices 0–7 and the
            // bytes of 300 at 8–15, which BitConverter.ToInt64 reads back at offsets 0 and 8.
            Buffer.BlockCopy(BitConverter.GetBytes(filePosition), 0, bytes, 0, sizeof(long));
            Buffer.BlockCopy(BitConverter.GetBytes(fileLength), 0, bytes, sizeof(long), sizeof(long));

            return bytes;
        }

        public async Task<CachedPpiBag> GetPpisForProto(HttpContext context, ShortcutKey shortcut, Prototype prototype)
        {
            var cloudfrontUrl = HostUrlFunctions.GetCloudfrontCacheUrl(context);
            var path = $"/gppi/{shortcut.Shortcut}/{prototype.Id}";
            var getPpisUrl = context.NormalizeUrl(cloudfrontUrl + path);

            var client = _HttpClientFactory.CreateClient();

            var response = await client.GetAsync(getPpisUrl);
            response.EnsureSuccessStatusCode();

            var bytesResponse = await response.Content.ReadAsByteArrayAsync();
            // The bytes arrive over the network, so deserialization runs under the untrusted-data
            // security settings. The LZ4 block-array option must match GetBlob.
            var options = MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData).WithCompression(MessagePackCompression.Lz4BlockArray);
            var result = MessagePackSerializer.Deserialize<CachedPpiBag>(bytesResponse, options);

            // Max over nullable DateTimes skips nulls and yields null if all four are null, which
            // gives 0 and lets any bag pass. Example: with ModifiedOn at 10:00 and
            // GenerationTimestamp at 10:05, the bag must carry ticks of at least 10:05.
            var lastModifiedTicks = new[] { shortcut.ModifiedOn, shortcut.AdvancedModifiedOn, prototype.GenerationTimestamp, prototype.GenerationFailedTimestamp }.Max()?.Ticks ?? 0;
            if (result.LastModifiedTicks >= lastModifiedTicks)
            {
                return result;
            }

            // The queued key is the host-less path used in the fetch. The stale bag is dropped and
            // null is returned.
            _PendingPpiInvalidations.TryAdd(path, true);

            return null;
        }

        /// <summary>
        /// Runs on a timer thread, and the catch keeps an exception from escaping the callback,
        /// where it would be unhandled.
        /// </summary>
        void ProcessPpiInvalidations(object state)
        {
            try
            {
                // Get all pending invalidations
                var pathsToInvalidate = _PendingPpiInvalidations.Keys.ToList();

                if (pathsToInvalidate.Count <= 0) return;
                // Remove them from the dictionary to prevent duplicates
                foreach (var path in pathsToInvalidate)
                {
                    _PendingPpiInvalidations.TryRemove(path, out _);
                }

                // Invalidate all paths at once
                CloudFrontUtil.InvalidatePrototypeCachePaths(pathsToInvalidate.ToArray());
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to invalidate PPIs", ex);
            }
        }

        /// <summary>
        /// Builds the bag from the database through the given session and serializes it into the
        /// payload that GetPpisForProto decodes.
        /// </summary>
        public byte[] GetPpisToCache(ShortcutKey shortcut, Prototype prototype, NHibernate.ISession session)
        {
            var model = CachedPpiBag.GetForPrototype(shortcut, prototype, session);
            return GetBlob(model);
        }

        static byte[] GetBlob(object obj)
        {
            var options = MessagePackSerializerOptions.Standard
                .WithCompression(MessagePackCompression.Lz4BlockArray);

            return MessagePackSerializer.Serialize(obj, options);
        }
    }
}
