// Stand-in for the desktop application's AxDragDropEffects values (not in this repository); the values are the ones the code names.
using System;

namespace Quaratia.Platform
{
    [Flags]
    public enum AxDragDropEffects
    {
        None = 0,
        Copy = 1,
        Move = 2,
        Link = 4,
        Scroll = -2147483648,
        All = -2147483645,
    }
}
