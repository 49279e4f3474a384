// Stand-in for the desktop application's AxKeys values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Constants
{
    [Flags]
    public enum AxKeys
    {
        None = 0,
        A = 65,
        K = 75,
        V = 86,
        Enter = 13,
        KeyPadEnter = 0x10000D,
        Space = 32,
        Shift = 0x10000,
        Control = 0x20000,
        Alt = 0x40000,
    }
}
