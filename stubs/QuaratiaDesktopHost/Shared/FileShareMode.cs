// Stand-in for the desktop application's FileShareMode values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.Kernel32
{
    [Flags]
    public enum FileShareMode : uint
    {
        None = 0,
        FILE_SHARE_READ = 1,
        FILE_SHARE_WRITE = 2,
        FILE_SHARE_DELETE = 4,
    }
}
