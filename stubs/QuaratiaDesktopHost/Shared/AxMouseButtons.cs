// Stand-in for the desktop application's AxMouseButtons values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Platform
{
    [Flags]
    public enum AxMouseButtons
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 4,
        XButton1 = 8,
        XButton2 = 16,
    }
}
