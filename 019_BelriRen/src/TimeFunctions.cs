/*
 * Reduces a DateTime to a Time of its hour and minute, dropping seconds.
 */
using System;

namespace BelriRen
{
    public static class TimeFunctions
    {
        public static Time Time(this DateTime dateTime) => new Time((short) dateTime.Hour, (short) dateTime.Minute);
    }
}
