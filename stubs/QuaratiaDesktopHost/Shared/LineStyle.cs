// Stand-in for the desktop application's line patterns (not in this repository).
namespace Quaratia.Platform.Drawing
{
    public enum LineStyle
    {
        None,
        Solid,
        LongDash,
        MediumDash,
        ShortDash,
        DashDot,
        DashDotDot,
        LongDashShortDash,
        Dot,
        Dashed = MediumDash,
        Dotted = Dot,
    }
}
