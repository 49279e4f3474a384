// Stand-in for the desktop application's MouseInputKeyStateFlags values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum MouseInputKeyStateFlags
    {
        None = 0,
        MK_LBUTTON = 0x1,
        MK_RBUTTON = 0x2,
        MK_SHIFT = 0x4,
        MK_CONTROL = 0x8,
        MK_MBUTTON = 0x10,
        MK_XBUTTON1 = 0x20,
        MK_XBUTTON2 = 0x40,
    }
}
