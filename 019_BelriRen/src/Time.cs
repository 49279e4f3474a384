namespace BelriRen
{
    /// <summary>
    /// A time of day to the minute; a later time of day compares greater.
    /// </summary>
    public struct Time
    {
        public short Hours { get; }
        public short Minutes { get; }

        public Time(short hours, short minutes)
        {
            Hours = hours;
            Minutes = minutes;
        }

        public static bool operator >(Time a, Time b) => a.Hours > b.Hours || (a.Hours == b.Hours && a.Minutes > b.Minutes);

        public static bool operator <(Time a, Time b) => b > a;
    }
}
