// Stand-in for the desktop application's colours and brushes (not in this repository).
using Quaratia.Platform.Drawing;

namespace Quaratia.Platform.Drawing
{
    public partial struct AxColor
    {
        public AxColor(byte a, byte r, byte g, byte b)
        {
            A = a;
            R = r;
            G = g;
            B = b;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public static AxColor White => new AxColor(255, 255, 255, 255);
    }
}

namespace Quaratia.Platform.Drawing
{
    public partial class AxBrush : System.IDisposable
    {
        public AxColor Color { get; protected set; }

        public void Dispose() { }
    }

    public partial class AxSolidBrush : AxBrush
    {
        public AxSolidBrush(AxColor color)
        {
            Color = color;
        }
    }

    public partial class AxPen : System.IDisposable
    {
        public AxPen(AxBrush brush)
        {
            Brush = brush;
        }

        public AxBrush Brush { get; }

        public void Dispose() { }
    }
}

namespace Quaratia.Platform
{
    public static partial class AxPlatform
    {
        public static IDrawingServices DrawingServices { get; set; } = new RasterDrawingServices();
    }
}
