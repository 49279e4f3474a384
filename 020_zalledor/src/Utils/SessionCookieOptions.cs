/*
 * Holds session-cookie age bounds, defaulting to 2–6 hours and, for the Stay pair, to 24–2160
 * hours (1–90 days). ConfigSectionName names a configuration section.
 */
using Microsoft.Extensions.Configuration;

namespace zalledor.Utils
{
    public class SessionCookieOptions
    {
        public TimeSpan MinAge { get; set; } = new TimeSpan(2, 0, 0);
        public TimeSpan MaxAge { get; set; } = new TimeSpan(6, 0, 0);
        public TimeSpan StayMinAge { get; set; } = new TimeSpan(24 * 1, 0, 0);
        public TimeSpan StayMaxAge { get; set; } = new TimeSpan(24 * 90, 0, 0);
        public static string ConfigSectionName = "SessionCookieOptions";
    }
}
