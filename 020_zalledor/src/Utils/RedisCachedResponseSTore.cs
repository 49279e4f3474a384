/*
 * Keeps cached responses in a key-value cache keyed by their Tag. Each entry expires seven days
 * after it is set. When the cache is unavailable, reads return null and writes return false.
 */
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using System;

namespace zalledor.Utils
{
    public class RedisCachedResponseStore : ICachedResponseStore
    {
        protected readonly ICacheClient _CacheClient;
        protected readonly TimeSpan _CacheExpireTimeSpan = TimeSpan.FromDays(7);

        public RedisCachedResponseStore(ICacheClient cacheClient)
        {
            _CacheClient = cacheClient;
        }

        public bool Delete(CachedResponse cachedResponse)
        {
            if (!_CacheClient.IsCacheAvailable)
            {
                return false;
            }

            // Only the Tag is used; the other fields of the passed object do not matter.
            _CacheClient.DeleteKey(cachedResponse.Tag);
            return true;
        }

        public CachedResponse GetByTag(string tag)
        {
            if (!_CacheClient.IsCacheAvailable)
            {
                return null;
            }

            return _CacheClient.Get<CachedResponse>(tag);
        }

        public bool Save(CachedResponse cachedResponse)
        {
            if (!_CacheClient.IsCacheAvailable)
            {
                return false;
            }

            // Each Save overwrites the entry and restarts its seven-day expiry.
            _CacheClient.Set<CachedResponse>(cachedResponse.Tag, cachedResponse, _CacheExpireTimeSpan);
            return true;
        }

        /// <summary>
        /// Nothing is buffered in this class, so Flush has nothing to do.
        /// </summary>
        public void Flush()
        {
        }
    }
}
