// Stand-in for the desktop application's colours, fills, shadows, blurs and fonts (not in this
// repository): plain value holders with the members the vector-scene converter (023) calls.
using System;
using System.Collections.Generic;

namespace Quaratia.Platform.Drawing
{
    public partial struct AxColor
    {
        public static AxColor Transparent => new AxColor(0, 255, 255, 255);
        public static AxColor Black => new AxColor(255, 0, 0, 0);

        public static AxColor FromArgb(int r, int g, int b) => FromArgb(255, r, g, b);

        public static AxColor FromArgb(int a, int r, int g, int b) => new AxColor((byte)a, (byte)r, (byte)g, (byte)b);

        /// <summary>Channels given as fractions from 0 to 1.</summary>
        public static AxColor FromArgb(double a, double r, double g, double b)
            => new AxColor(ToByte(a), ToByte(r), ToByte(g), ToByte(b));

        private static byte ToByte(double fraction) => (byte)Math.Round(Math.Clamp(fraction, 0, 1) * 255);

        public SolidFill ToSolidFill() => new SolidFill(this);
    }

    public abstract partial class Fill
    {
    }

    public partial class SolidFill : Fill
    {
        public SolidFill(AxColor color)
        {
            Color = color;
        }

        public AxColor Color { get; set; }
    }

    public partial class GradientStop
    {
        public GradientStop(double offsetFraction, AxColor color)
        {
            OffsetFraction = offsetFraction;
            Color = color;
        }

        public double OffsetFraction { get; set; }
        public AxColor Color { get; set; }
    }

    /// <summary>Center and Axis1 are the ends of the gradient line, in unit-box coordinates.</summary>
    public partial class LinearGradientFill : Fill
    {
        public LinearGradientFill(params GradientStop[] stops)
        {
            Stops = stops;
        }

        public GradientStop[] Stops { get; set; }
        public Point Center { get; set; }
        public Point Axis1 { get; set; } = new Point(1, 0);
        public double FillAngle { get; set; }
    }

    /// <summary>Center is the middle of the ellipse; Axis1 and Axis2 are the ends of its two axes.</summary>
    public partial class RadialGradientFill : Fill
    {
        public GradientStop[] Stops { get; set; }
        public Point Center { get; set; }
        public Point Axis1 { get; set; }
        public Point Axis2 { get; set; }
    }

    public partial class Shadow
    {
        public Shadow(bool on, double offsetX, double offsetY, double blurRadius, double spread, AxColor color)
        {
            On = on;
            Offset = new Point(offsetX, offsetY);
            BlurRadius = blurRadius;
            Spread = spread;
            Color = color;
        }

        public bool On { get; set; }
        public Point Offset { get; set; }
        public double BlurRadius { get; set; }
        public double Spread { get; set; }
        public AxColor Color { get; set; }
    }

    public partial class Blur
    {
        public bool On { get; set; }
        public int Radius { get; set; }
    }

    public partial class FontProps
    {
        public static readonly Dictionary<string, int> FONT_WEIGHT_DICT = new Dictionary<string, int>
        {
            { "Thin", 100 }, { "ExtraLight", 200 }, { "Light", 300 }, { "Normal", 400 }, { "Regular", 400 },
            { "Medium", 500 }, { "SemiBold", 600 }, { "Bold", 700 }, { "ExtraBold", 800 }, { "Black", 900 },
            { "ExtraBlack", 950 },
        };

        public FontProps(string family, int weight, AxFontStyle style, int stretch, int decorations)
        {
            Family = family;
            Weight = weight;
            Style = style;
            Stretch = stretch;
            Decorations = decorations;
        }

        public string Family { get; }
        public int Weight { get; }
        public AxFontStyle Style { get; }
        public int Stretch { get; }
        public int Decorations { get; }
    }

    public partial class AxFont
    {
        public AxFont(string family, double size)
        {
            Family = family;
            Size = size;
        }

        public string Family { get; }
        public double Size { get; }

        /// <summary>Converts a size given at dpi into the document's 96-dpi units.</summary>
        public static double SizeIndependent(double size, double dpi) => size * dpi / 96;
    }
}
