// Stand-in for the desktop application's text baseline (not in this repository).
namespace Quaratia.Platform
{
    public enum Baseline
    {
        Normal,
        Subscript,
        Superscript,
    }
}
