// Stand-in for the desktop application's WindowPositionFlags values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum WindowPositionFlags : uint
    {
        None = 0,
        NoZorder = 0x4,
        NoActivate = 0x10,
        NoOwnerZOrder = 0x200,
    }
}
