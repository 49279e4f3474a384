// Stand-in for the desktop application's SystemParamtersInfoFlags values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Win32Wrapper.User32
{
    [Flags]
    public enum SystemParamtersInfoFlags : uint
    {
        None = 0,
    }
}
