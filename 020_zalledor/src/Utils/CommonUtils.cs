using System;
using System.Collections.Generic;
using System.Linq;
using ValdeRo.Shared.Models;

namespace zalledor.Utils
{
    public static class CommonUtils
    {
        /// <summary>
        /// Today's date in UTC at midnight, so tokens made from it change once a day.
        /// </summary>
        public static DateTime GetUtcDay()
        {
            return DateTime.UtcNow.Date;
        }

        private static readonly Lazy<List<TimeZoneJs>> _TimeZones = new(() =>
            TimeZoneInfo.GetSystemTimeZones()
                .OrderBy(tz => tz.BaseUtcOffset)
                .ThenBy(tz => tz.DisplayName)
                .Select(tz => new TimeZoneJs
                {
                    Id = tz.Id,
                    DisplayName = tz.DisplayName,
                    baseUtcOffsetMinutes = tz.BaseUtcOffset.TotalMinutes
                })
                .ToList());

        /// <summary>
        /// The time zones this machine knows, ordered by offset.
        /// </summary>
        public static List<TimeZoneJs> TimeZonesList => _TimeZones.Value;

        /// <summary>
        /// Like TimeZoneInfo.FindSystemTimeZoneById, but answers false for an unknown or empty id
        /// instead of throwing.
        /// </summary>
        public static bool TryFindSystemTimeZoneById(string id, out TimeZoneInfo timeZone)
        {
            timeZone = null;
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            try
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(id);
                return true;
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return false;
            }
        }
    }
}
