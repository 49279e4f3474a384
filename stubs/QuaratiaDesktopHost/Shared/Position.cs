// Stand-in for the desktop application's side/corner/pin flags (not in this repository). Width and
// Height pin both edges of an axis; Center and Middle keep the size of an axis fixed.
using System;

namespace Quaratia.Platform
{
    [Flags]
    public enum Position
    {
        None = 0,
        Left = 1,
        Top = 2,
        Right = 4,
        Bottom = 8,
        TopLeft = 16,
        TopRight = 32,
        BottomRight = 64,
        BottomLeft = 128,
        All = Left | Top | Right | Bottom | TopLeft | TopRight | BottomRight | BottomLeft,
        FixedWidth = 256,
        FixedHeight = 512,
        Width = Left | Right,
        Height = Top | Bottom,
        Center = FixedWidth,
        Middle = FixedHeight,
    }
}
