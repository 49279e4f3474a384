// Stand-in for the desktop application's small utilities (not in this repository).
using System;

namespace Quaratia.Utils
{
    /// <summary>Runs the action once, when disposed.</summary>
    public partial class Trapper : IDisposable
    {
        private AxAction _OnDispose;

        public Trapper(AxAction onDispose)
        {
            _OnDispose = onDispose;
        }

        public void Dispose()
        {
            var a = _OnDispose;
            _OnDispose = null;
            a?.Invoke();
        }
    }
}
