/*
 * Holds one WIC imaging factory, created along with the container and exposed read-only.
 */
using SharpDX.WIC;

namespace Quaratia.Platform.Win32.Direct2d
{
    public class DxWICContainer
    {
        public ImagingFactory Factory { get; } = new ImagingFactory();
    }
}
