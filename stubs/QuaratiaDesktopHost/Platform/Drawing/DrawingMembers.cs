// Stand-in for the desktop application's drawing types (not in this repository), continued: colours,
// brushes, pens, string formats, colour filters and the image members that the Windows platform
// (010) calls, computing their results from their own values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaratia.MathLib;

namespace Quaratia.Platform.Drawing
{
    public partial struct AxPoint
    {
        public AxPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public static implicit operator Point(AxPoint p) => new Point(p.X, p.Y);
        public static implicit operator AxPoint(Point p) => new AxPoint(p.X, p.Y);
    }

    public partial struct AxColor : IEquatable<AxColor>
    {
        public static AxColor Indigo => new AxColor(255, 75, 0, 130);

        /// <summary>From a packed 0xAARRGGBB value (alpha 0 is taken as opaque, as GDI colours carry none).</summary>
        public static AxColor FromArgb(uint argb)
        {
            var a = (byte)(argb >> 24);
            return new AxColor(a == 0 ? (byte)255 : a, (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
        public (float a, float r, float g, float b) ToArgbF() => (A / 255f, R / 255f, G / 255f, B / 255f);
        public AxColor WithAlpha(int alpha) => new AxColor((byte)alpha, R, G, B);
        public AxSolidBrush ToAxBrush() => new AxSolidBrush(this);

        public static bool operator ==(AxColor a, AxColor b) => a.Equals(b);
        public static bool operator !=(AxColor a, AxColor b) => !a.Equals(b);
        public bool Equals(AxColor other) => A == other.A && R == other.R && G == other.G && B == other.B;
        public override bool Equals(object obj) => obj is AxColor c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(A, R, G, B);
    }

    public partial class AxBrush
    {
        public virtual IEnumerable<GradientStop> Stops => Enumerable.Empty<GradientStop>();
    }

    /// <summary>A linear gradient from its centre towards its first axis point.</summary>
    public partial class AxLinearGradientBrush : AxBrush
    {
        private readonly LinearGradientFill _Fill;

        public AxLinearGradientBrush(LinearGradientFill fill)
        {
            _Fill = fill;
        }

        public override IEnumerable<GradientStop> Stops => _Fill.Stops;
        public Point Center() => _Fill.Center;
        public Point Axis1() => _Fill.Axis1;
    }

    /// <summary>An elliptical gradient in a (possibly turned) rectangle, given by its centre and two axis points.</summary>
    public partial class AxRadialGradientBrush : AxBrush
    {
        private readonly RadialGradientFill _Fill;

        public AxRadialGradientBrush(RadialGradientFill fill, RotatableRect rect)
        {
            _Fill = fill;
            Rect = rect;
        }

        public RotatableRect Rect { get; }
        public override IEnumerable<GradientStop> Stops => _Fill.Stops;
        public Point Center() => _Fill.Center;
        public Point Axis1() => _Fill.Axis1;
        public Point Axis2() => _Fill.Axis2;

        /// <summary>
        /// Turns two conjugate semi-diameters of an ellipse into its two orthogonal semi-axes (Rytz
        /// construction in closed form).
        /// </summary>
        public static void OrthogonalEllipseAxes(Point p1, Point p2, ref Point axis1, ref Point axis2)
        {
            var dot = p1.X * p2.X + p1.Y * p2.Y;
            var diff = p1.X * p1.X + p1.Y * p1.Y - (p2.X * p2.X + p2.Y * p2.Y);
            var t = 0.5 * Math.Atan2(2 * dot, diff);
            var cos = Math.Cos(t);
            var sin = Math.Sin(t);
            axis1 = new Point(p1.X * cos + p2.X * sin, p1.Y * cos + p2.Y * sin);
            axis2 = new Point(-p1.X * sin + p2.X * cos, -p1.Y * sin + p2.Y * cos);
        }
    }

    public partial class AxPen
    {
        public AxPen(AxColor color, double width)
            : this(new AxSolidBrush(color))
        {
            Width = width;
        }

        public double Width { get; set; } = 1;
        public AxDashStyle DashStyle { get; set; } = AxDashStyle.Solid;
        public double[] DashPattern { get; set; } = new double[0];
        public double DashOffset { get; set; }
        public LineJoin LineJoin { get; set; } = LineJoin.Miter;
        public double MiterLimit { get; set; } = 10;
    }

    /// <summary>How a string is laid out in its rectangle.</summary>
    public partial class AxStringFormat
    {
        public static AxStringFormat Default => new AxStringFormat();

        public AxStringAlignment HorizontalAlignment { get; set; } = AxStringAlignment.Near;
        public AxStringAlignment VerticalAlignment { get; set; } = AxStringAlignment.Near;
        public AxStringTrimming Trimming { get; set; } = AxStringTrimming.None;
    }

    /// <summary>The text, font, colour and layout a rich text graphics draws.</summary>
    public partial class AxAttrStringRenderData
    {
        public AxAttrStringRenderData(string text, AxFont font, AxColor color, AxStringAlignment alignment, AxWordWrapping wrapping, AxStringTrimming trimming)
        {
            Text = text;
            Font = font;
            Color = color;
            Alignment = alignment;
            Wrapping = wrapping;
            Trimming = trimming;
        }

        public string Text { get; }
        public AxFont Font { get; }
        public AxColor Color { get; }
        public AxStringAlignment Alignment { get; }
        public AxWordWrapping Wrapping { get; }
        public AxStringTrimming Trimming { get; }
    }

    /// <summary>A 5x5 colour matrix (rows of R, G, B, A, offset) applied to drawn images.</summary>
    public partial class ColorFilter
    {
        public double[][] Matrix { get; set; } = Identity();

        private static double[][] Identity() => Enumerable.Range(0, 5).Select(i => Enumerable.Range(0, 5).Select(j => i == j ? 1d : 0d).ToArray()).ToArray();

        public bool IsDefault()
        {
            var identity = Identity();
            return Matrix.Zip(identity, (a, b) => a.SequenceEqual(b)).All(x => x);
        }

        public double[][] ColorMatrix() => Matrix.Select(row => row.ToArray()).ToArray();
    }

    public partial class Fill
    {
        /// <summary>The colour the fill shows: its own for a solid fill, else that of its first stop.</summary>
        public AxColor Color => this is SolidFill solid ? solid.Color : (this as LinearGradientFill)?.Stops?.FirstOrDefault()?.Color ?? AxColor.Black;
    }

    public partial class AxGraphicsPath
    {
        public AxGraphicsPath()
        {
        }

        public AxGraphicsPath(Rect rect)
        {
            AddRect(rect);
        }

        public Borders Borders { get; set; }

        public void AddRect(Rect rect)
        {
            var corners = new[] { rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft };
            for (var i = 0; i < 4; i++)
                PathInfo.Add(new LineData { Start = corners[i], End = corners[(i + 1) % 4] });
        }

        public void CloseFigure() => PathInfo.Add(new ClosePath { Start = PathInfo.FirstOrDefault()?.StartPoint() ?? Point.EMPTY });
    }

    /// <summary>The widths of a path's borders.</summary>
    public partial class Borders
    {
        public Borders(double width)
        {
            Left = Top = Right = Bottom = width;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public partial interface IImage
    {
        string Name { get => null; set { } }
        double Width => Size.Width;
        double Height => Size.Height;
        AxImageFormat RawFormat => AxImageFormat.Png;

        Stream SaveToStream(AxImageFormat format, bool closeStream = false)
        {
            var stream = new MemoryStream();
            SaveToMyStream(stream, format, false);
            stream.Position = 0;
            return stream;
        }

        IImage ToBitmap() => this;
    }

    public partial interface IGraphics
    {
        // Graphics that draw no lines, images or clips of their own (the raster stand-in) ignore these.
        void DrawLine(AxPen pen, double x1, double y1, double x2, double y2) { }
        void DrawImage(IImage image, Rect rect, double opacity) { }
        void SetClip(Rect rect, CombineMode combineMode) { }
        void TranslateTransform(Point offset) => TranslateTransform(offset.X, offset.Y);
        void FillRect(AxBrush brush, Rect rect) => FillRect(brush, rect.X, rect.Y, rect.Width, rect.Height);
    }

    public partial interface IDrawingServices
    {
        // Drawing services that cannot decode or resample images (the raster stand-in) say so.
        IImage ImageFromStream(Stream stream, bool saveStream = false, bool forEditor = true) => throw new NotSupportedException();
        IImage ResizeImage(IImage image, Size size, bool optimizeFormat = true) => throw new NotSupportedException();
    }

    public static partial class ImageFunctions
    {
        /// <summary>Images that draw themselves (none in this host) are handled here; others are left to the graphics.</summary>
        public static bool HandleAxGraphicsImage(IGraphics graphics, IImage image, Rect rect, double opacity, object options) => false;
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext
{
    using Quaratia.Platform.Drawing;

    public partial class HashedImageRef
    {
        private IImage _DisplayImage;

        /// <summary>The image decoded by the platform's drawing services, made on first use.</summary>
        public IImage DisplayImage => _DisplayImage ??= AxPlatform.DrawingServices.ImageFromStream(ImageBinaryStream);
        public Size Size => DisplayImage.Size;
        public long Length => ImageBinaryStream.Length;
        public AxImageFormat RawFormat => IsSvg() ? AxImageFormat.Svg : ImageFileExtension?.ToLowerInvariant() is ".jpg" or ".jpeg" ? AxImageFormat.Jpeg : AxImageFormat.Png;

        public void Draw(IGraphics graphics, Rect rect, double opacity, bool optimize) => graphics.DrawImage(DisplayImage, rect, opacity);
    }
}

namespace Quaratia.Platform
{
    using Quaratia.Platform.Drawing;

    public static partial class FontStyleFunctions
    {
        /// <summary>How far two slants are apart: 0 for the same, 1 between oblique and italic, 2 against upright.</summary>
        public static int Difference(this AxFontStyle a, AxFontStyle b) => a == b ? 0 : (a == AxFontStyle.Normal || b == AxFontStyle.Normal) ? 2 : 1;

        public static float ToFloat(this Baseline baseline) => baseline switch
        {
            Baseline.Superscript => -0.33f,
            Baseline.Subscript => 0.33f,
            _ => 0f,
        };
    }

    public partial class AxHyperlink
    {
        public object InlineLink => Link;
    }

    public abstract partial class Inline
    {
        /// <summary>The runs of the inline: itself for a run, its own runs for a span.</summary>
        public IEnumerable<AxRun> Runs => this is AxSpan span ? span.Inlines.OfType<AxRun>() : this is AxRun run ? new[] { run } : Enumerable.Empty<AxRun>();
    }
}

namespace Quaratia.Platform.RichTextServices
{
    using Quaratia.Platform.Drawing;

    public partial class RichTextGraphics
    {
        /// <summary>Draws the text in the rectangle; the text renderer of the platform overrides it.</summary>
        public virtual void DrawRichText(IGraphics graphics, Rect rect, AxStringAlignment verticalAlignment, bool lastLineEllipsis, AxStringTrimming trimming)
        {
        }
    }
}
