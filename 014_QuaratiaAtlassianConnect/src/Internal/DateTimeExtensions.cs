using System;

namespace Quaratia.Atlassian.Connect.Internal
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC, the form JWT time claims take.
        /// </summary>
        public static long AsUnixTimestampSeconds(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        }
    }
}
