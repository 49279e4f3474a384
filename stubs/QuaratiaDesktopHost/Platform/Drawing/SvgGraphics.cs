// Stand-in for the desktop application's SVG graphics (not in this repository): the platform-neutral
// graphics that the Windows platform hands out as its platform graphics. Like the raster stand-in's
// platform graphics it keeps the transform set on it and draws on no image.
using Quaratia.Platform.RichTextServices;

namespace Quaratia.Platform.Drawing
{
    public partial class SvgGraphics : RasterGraphics
    {
        public SvgGraphics(LineHeightOptions lineHeight)
            : base(null)
        {
        }
    }
}
