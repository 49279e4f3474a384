using System;
using System.Runtime.CompilerServices;
using StackExchange.Profiling;

namespace Quaratia.Cloud.Profiling
{
    /// <summary>
    /// Named steps in the MiniProfiler of the current request. With no profiler running a step is
    /// null, which a using statement accepts.
    /// </summary>
    public static class Timing
    {
        public static IDisposable Step([CallerMemberName] string name = "")
        {
            return MiniProfiler.Current?.Step(name);
        }
    }
}
