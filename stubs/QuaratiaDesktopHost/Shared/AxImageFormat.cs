// Stand-in for the desktop application's image file formats (not in this repository).
namespace Quaratia.Platform
{
    public enum AxImageFormat
    {
        Bmp,
        Gif,
        Jpeg,
        Png,
        MemoryBmp,
        PNG = Png,
        PixelBuffer,
        Svg,
        Tiff,
    }
}
