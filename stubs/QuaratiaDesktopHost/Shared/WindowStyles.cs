// Stand-in for the desktop application's WindowStyles values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum WindowStyles : uint
    {
        None = 0,
        WS_VISIBLE = 0x10000000,
        WS_CHILD = 0x40000000,
    }
}
