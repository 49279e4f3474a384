// Stand-in for the desktop application's SVG graphics (not in this repository): the platform-neutral
// graphics that the Windows platform hands out as its platform graphics. It writes what is drawn on it
// as SVG elements (rectangles so far, the calls 010's callers make), under the transform set on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Quaratia.Platform.RichTextServices;

namespace Quaratia.Platform.Drawing
{
    public partial class SvgGraphics : IGraphics
    {
        private readonly StringBuilder _Body = new StringBuilder();
        private double _Dx, _Dy, _Sx = 1, _Sy = 1;

        private sealed class State : IGraphicsState
        {
            public double Dx, Dy, Sx, Sy;
        }

        public SvgGraphics(LineHeightOptions lineHeight)
        {
            LineHeight = lineHeight;
        }

        public LineHeightOptions LineHeight { get; }

        public string Svg => "<svg xmlns=\"http://www.w3.org/2000/svg\">" + _Body + "</svg>";

        public void TranslateTransform(double dx, double dy)
        {
            _Dx += dx * _Sx;
            _Dy += dy * _Sy;
        }

        public void ScaleTransform(double sx, double sy)
        {
            _Sx *= sx;
            _Sy *= sy;
        }

        public Point WorldToDevice(Point p) => new Point(p.X * _Sx + _Dx, p.Y * _Sy + _Dy);

        private void Rect(string style, double x, double y, double width, double height)
        {
            var tl = WorldToDevice(new Point(x, y));
            _Body.Append(string.Format(CultureInfo.InvariantCulture, "<rect x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" {4}/>", tl.X, tl.Y, width * _Sx, height * _Sy, style));
        }

        private static string Rgb(AxColor c) => string.Format(CultureInfo.InvariantCulture, "rgb({0},{1},{2})\" fill-opacity=\"{3}", c.R, c.G, c.B, c.A / 255d);

        public void FillRect(AxBrush brush, double x, double y, double width, double height) => Rect("fill=\"" + Rgb(brush.Color) + "\"", x, y, width, height);

        public void DrawRect(AxPen pen, double x, double y, double width, double height) =>
            Rect("fill=\"none\" stroke=\"" + Rgb(pen.Brush.Color).Replace("fill-opacity", "stroke-opacity") + "\"", x, y, width, height);

        public IGraphicsState Save() => new State { Dx = _Dx, Dy = _Dy, Sx = _Sx, Sy = _Sy };

        public void Restore(IGraphicsState state)
        {
            var s = (State)state;
            _Dx = s.Dx;
            _Dy = s.Dy;
            _Sx = s.Sx;
            _Sy = s.Sy;
        }

        public void Dispose()
        {
        }
    }
}
