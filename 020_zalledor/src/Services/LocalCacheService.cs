/*
 * Wraps an injected IMemoryCache with three key-based operations: an existence check, a
 * read-through get-or-create, and removal. The nested constants name the string keys that callers
 * share. Entries live only in this process's memory.
 */
using System;
using Microsoft.Extensions.Caching.Memory;

namespace zalledor.Services
{
    public class LocalCacheService
    {
        private readonly IMemoryCache _Cache;

        public LocalCacheService(IMemoryCache cache)
        {
            _Cache = cache;
        }

        public bool Exists(string key)
        {
            return _Cache.TryGetValue(key, out _);
        }

        /// <summary>
        /// On a hit, returns the stored value without calling getFunction. On a miss, calls
        /// getFunction once, stores whatever it returns (including null) under cacheKey, and
        /// returns it. A null expiration sets no absolute expiry, so the entry stays until Clear or
        /// cache eviction removes it.
        /// </summary>
        public T  GetSet<T>(string cacheKey, Func<T> getFunction, TimeSpan? absoluteExpirationRelativeToNow = null)
        {
            // The generic TryGetValue counts a stored object of another type as a miss, so reusing
            // a key with a different T recomputes and overwrites it. A stored null counts as a
            // hit.
            if (!_Cache.TryGetValue(cacheKey, out T existingValue))
            {
                T value = getFunction();
                _Cache.Set(cacheKey, value, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = absoluteExpirationRelativeToNow });
                return value;
            }

            return existingValue;
        }

        public void Clear(string key)
        {
            _Cache.Remove(key);
        }

        /// <summary>
        /// Keys used with Exists, GetSet and Clear. Each value must be distinct, or two items would
        /// overwrite each other.
        /// </summary>
        public class LocalCacheKeys
        {
            public const string ReleaseNotesDate = "release-note-date";
            public const string SubInstancesWithDisabledStaySignedIn = "subinstances-with-disabled-stay-sign-in";
            public const string SubInstancesWithEnabledOnDemand = "subinstances-with-enabled-single-page-gen";
            public const string SubInstancesWithEnabledDisko = "subinstances-with-enabled-disko";
            public const string SubInstancesWithEnabledSims = "subinstances-with-enabled-sims";
            public const string UnreadCommentsStartDate = "UnreadCommentsStartDate";
            public const string DefaultCloudLibrariesWorkspace = "DefaultCloudLibrariesWorkspace";
            public const string PhishingBannerDisabled = "PhishingBannerDisabled";
            public const string DeepSearchEnabledUsers = "DeepSearchEnabledUsers";
        }
    }
}
