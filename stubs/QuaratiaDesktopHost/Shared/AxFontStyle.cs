// Stand-in for the desktop application's font slant (not in this repository).
namespace Quaratia.Platform
{
    public enum AxFontStyle
    {
        Normal,
        Oblique,
        Italic,
        Regular = Normal,
        Underline = 10,
    }
}
