// Stand-in for the desktop application's FileAttributes values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.Kernel32
{
    [Flags]
    public enum FileAttributes : uint
    {
        None = 0,
        NotContentIndexed = 0x2000,
    }
}
