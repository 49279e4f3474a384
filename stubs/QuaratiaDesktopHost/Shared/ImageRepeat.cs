// Stand-in for the desktop application's image fill repeat modes; synonyms share a value (not in this repository).
namespace Quaratia.Platform
{
    public enum ImageRepeat
    {
        None,
        Tile,
        TileHorizontally,
        TileVertically,
        Stretch,
        Fill,
        ScaleToFit,
        Both = Tile,
        HorizontalOnly = TileHorizontally,
        VerticalOnly = TileVertically,
        Cover = Fill,
        Contain = ScaleToFit,
    }
}
