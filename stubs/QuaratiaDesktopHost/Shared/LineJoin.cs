// Stand-in for the desktop application's LineJoin values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform.Drawing
{
    public enum LineJoin
    {
        Miter,
        Bevel,
        Round,
        MiterClipped,
    }
}
