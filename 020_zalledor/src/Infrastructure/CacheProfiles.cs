/*
 * Defines a named cache profile, held as a name/profile pair, that forbids storing responses and
 * sets no cache location.
 */
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Infrastructure;

public static class CacheProfiles
{
    public static KeyValuePair<string, CacheProfile> NoCache = new(Names.NoCache, new CacheProfile
    {
        Location = ResponseCacheLocation.None,
        NoStore = true,
        Duration = 0
    });

    public static class Names
    {
        public const string NoCache = nameof(NoCache);
    }
}
