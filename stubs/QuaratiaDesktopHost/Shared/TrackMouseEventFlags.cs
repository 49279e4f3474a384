// Stand-in for the desktop application's TrackMouseEventFlags values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum TrackMouseEventFlags : uint
    {
        TME_LEAVE = 0x2,
    }
}
