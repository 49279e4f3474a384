/*
 * Decides whether a sub-instance may use on-demand single page generation. Both global switches
 * must allow it, and then the id must appear in a comma-separated setting, or the setting must be
 * exactly "*". The parsed setting is held in a process-wide static cache.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Services;
using Microsoft.Extensions.Caching.Memory;
using NHibernate;
using System;
using System.Collections.Generic;

namespace zalledor.Utils
{
    public class OnDemandStatusProvider
    {
        /// <summary>
        /// One static cache for the whole process, shared by every caller and not created through
        /// dependency injection.
        /// </summary>
        private static LocalCacheService _CacheService = new LocalCacheService(new MemoryCache(new MemoryCacheOptions()));

        public static bool SubInstanceAllowsOnDemand(Guid subinstanceId)
        {
            // on-demand functionality should be disabled in on-prem due to known limitation with performance
            if (AxConfig.ON_PREM)
                return false;

            // first check if the toggle is disabled complete in general and not enable it fur the sub-instane  
            if (!AxConfig.Current.AllowSinglePageGenerator)
                return false;

            var subinstancesWithEnabledOnDemand = GetSubInstancesWithEnabledOnDemand();

            // The id is compared as Guid.ToString() output (lowercase, hyphenated), and the set
            // lookup is case-sensitive, so entries written in another form do not match.
            return subinstancesWithEnabledOnDemand != null && (IsWildcard(subinstancesWithEnabledOnDemand) || subinstancesWithEnabledOnDemand.Contains(subinstanceId.ToString()));
        }

        private static HashSet<string> GetSubInstancesWithEnabledOnDemand()
        {
            // The lambda reads the setting through a new session when the cache holds no set; the
            // lifetime passed with it is 15 minutes.
            return _CacheService.GetSet("subinstances-with-enabled-single-page-gen", () =>
            {
                HashSet<string> subinstanceIds = new HashSet<string>();

                ISession session = Db.CreateSession();
                string settingValue = Settings.GetValue("subinstances-with-enabled-single-page-gen", session, string.Empty);
                // A null setting gives an empty set, while an empty string gives a set holding one
                // empty entry, which matches no id.
                string[] splittedValues = settingValue?.Split(",") ?? new string[] { };

                foreach (string subinstance in splittedValues)
                    subinstanceIds.Add(subinstance.Trim());

                return subinstanceIds;
            }, TimeSpan.FromMinutes(15));
        }

        private static bool IsWildcard(HashSet<string> strings)
        {
            // "*" counts only when it is the sole entry, so "*,abc" enables just abc.
            return strings.Count == 1 && strings.Contains("*");
        }
    }
}
