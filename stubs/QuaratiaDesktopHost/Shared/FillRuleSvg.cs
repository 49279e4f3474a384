// Stand-in for the desktop application's SVG fill rules (not in this repository).
namespace Quaratia.Platform.Drawing
{
    public enum FillRuleSvg
    {
        Inherit,
        EvenOdd,
        NonZero,
    }
}
