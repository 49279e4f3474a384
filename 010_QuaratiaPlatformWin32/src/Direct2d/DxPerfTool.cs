// Written for the build: the stage timer of this platform is not in this repository. Built from its
// callers: Log starts timing a rendering stage (DxEvent, with an optional name) and the returned object
// adds the elapsed time to that stage's total when disposed.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Quaratia.Platform.Win32.Direct2d
{
    public static class DxPerfTool
    {
        private static readonly Dictionary<(DxEvent, string), TimeSpan> _Totals = new Dictionary<(DxEvent, string), TimeSpan>();

        public static IReadOnlyDictionary<(DxEvent, string), TimeSpan> Totals => _Totals;

        public static IDisposable Log(DxEvent dxEvent, string name = null)
        {
            var watch = Stopwatch.StartNew();
            return new Quaratia.Utils.Trapper(() =>
            {
                watch.Stop();
                var key = (dxEvent, name);
                _Totals[key] = (_Totals.TryGetValue(key, out var total) ? total : TimeSpan.Zero) + watch.Elapsed;
            });
        }
    }
}
