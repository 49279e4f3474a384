// Stand-in for the desktop application's WindowClassStyles values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum WindowClassStyles : uint
    {
        None = 0,
        CS_VREDRAW = 0x1,
        CS_HREDRAW = 0x2,
        CS_DBLCLKS = 0x8,
        VerticalRedraw = CS_VREDRAW,
        HorizontalRedraw = CS_HREDRAW,
    }
}
