// Stand-in for the desktop application's text alignment (not in this repository). Near, Center
// and Far keep the numbers 0 to 2 that the document API casts from.
namespace Quaratia.Platform
{
    public enum AxStringAlignment
    {
        Near = 0,
        Center = 1,
        Far = 2,
        Justified = 3,
        Centre = Center,
        near = Near,
        Leading = Near,
        Initial = 4,
    }
}
