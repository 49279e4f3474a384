// Stand-in for the desktop application's WindowExStyles values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum WindowExStyles : uint
    {
        None = 0,
        WS_EX_NOREDIRECTIONBITMAP = 0x00200000,
    }
}
