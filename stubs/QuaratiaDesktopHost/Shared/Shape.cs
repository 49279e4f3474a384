// Stand-in for the desktop application's widget shape kinds; custom vector shapes start at Empty (not in this repository).
namespace Quaratia.Platform
{
    public enum Shape
    {
        Rectangle = 0,
        Rect = Rectangle,
        Ellipse = 1,
        Empty = 300,
    }
}
