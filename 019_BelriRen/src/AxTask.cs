/*
 * One scheduled job: its run delegate, repeat interval, optional earliest daily time, and
 * first-run skip flag.
 */
using System;
using System.Threading.Tasks;

namespace BelriRen
{
    public class AxTask
    {
        public Time? PreferredTime { get; set; }
        public TimeSpan Interval { get; set; }
        public Func<Task> Run { get; set; }
        public string Name { get; set; }

        public bool Deferred { get; set; } = false;
    }
}
