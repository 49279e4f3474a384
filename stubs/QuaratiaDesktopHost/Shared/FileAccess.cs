// Stand-in for the desktop application's FileAccess values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.Kernel32
{
    [Flags]
    public enum FileAccess
    {
        GENERIC_ALL = 0x10000000,
        GENERIC_WRITE = 0x40000000,
        GENERIC_READ = -2147483648,
    }
}
