/*
 * Win32 theme with fixed text scale and scrollbar metrics; its constructor has DirectWrite cache
 * the application font folder, so Dx.Init must run first.
 */
using Quaratia.Geometry;
using Quaratia.Platform.Win32.Direct2d;

namespace Quaratia.Platform.Win32.Theme
{
    public class W32Theme : Platform.Theme
    {
        public override double TEXT_SCALE {
            get { return 1.0; } //Since the computed GDI font size has been used
        }

        public override double AddedMouseOverScrollbarCornerRadius {
            get { return 1; }
        }
        
        public override double ScrollbarWidthMouseOver
        {
            get { return 12; }
        }

        public override double ScrollHotZoneSize
        {
            get { return 15; }
        }
        public W32Theme(IPlatformServices services) : base(services) {
            Dx.DWrite.CacheThemeFonts(services.ApplicationFiles.ApplicationFonts);
        }
    }
}
