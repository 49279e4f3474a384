// Stand-in for the desktop application's vector-shape helpers (not in this repository): bezier
// points, arrow pairs, the shape-kind, position and dash tables, and the theme colours that the
// vector-scene converter (023) calls.
using System.Collections.Generic;
using Quaratia.Linq;
using Quaratia.Platform.Drawing;

namespace Quaratia.Platform.Drawing
{
    /// <summary>
    /// An anchor point with its two handles; a missing handle is Point.INVALID.
    /// HigherSegmentExists tells whether a segment leaves this point towards the next one.
    /// </summary>
    public partial struct AxBezierPoint
    {
        public Point PathPoint;
        public Point LowerHandle;
        public Point HigherHandle;

        public AxBezierPoint(Point pathPoint, bool higherSegmentExists)
            : this(pathPoint, Point.INVALID, Point.INVALID, higherSegmentExists)
        {
        }

        public AxBezierPoint(Point pathPoint, Point lowerHandle, Point higherHandle, bool higherSegmentExists)
        {
            PathPoint = pathPoint;
            LowerHandle = lowerHandle;
            HigherHandle = higherHandle;
            HigherSegmentExists = higherSegmentExists;
        }

        public bool HigherSegmentExists { get; set; }

        /// <summary>Maps the anchor and the handles that exist.</summary>
        public AxBezierPoint MapBezierFunc(AxFunc<Point, Point> func)
        {
            return new AxBezierPoint(func(PathPoint),
                LowerHandle.IsInvalid ? LowerHandle : func(LowerHandle),
                HigherHandle.IsInvalid ? HigherHandle : func(HigherHandle),
                HigherSegmentExists);
        }
    }
}

namespace Quaratia.Platform
{
    public partial class ArrowPair
    {
        public ArrowPair(ArrowStyle first, ArrowStyle second)
        {
            First = first;
            Second = second;
        }

        public ArrowStyle First { get; }
        public ArrowStyle Second { get; }
    }

    public static partial class ShapeExtensions
    {
        /// <summary>True for shapes drawn from their own control points rather than a stock outline.</summary>
        public static bool Vector(this Shape shape) => (int)shape >= (int)Shape.Empty;
    }

    public static partial class PositionExtensions
    {
        public static bool HasTop(this Position position) => (position & Position.Top) != 0;
        public static bool HasRight(this Position position) => (position & Position.Right) != 0;
        public static bool HasBottom(this Position position) => (position & Position.Bottom) != 0;
        public static bool HasLeft(this Position position) => (position & Position.Left) != 0;
    }

    public static partial class AxEnumExtensions
    {
        /// <summary>
        /// Dash pattern of each line style, as dash and gap lengths relative to the line width, or as
        /// the drawing layer's own dash style.
        /// </summary>
        public static readonly Dictionary<LineStyle, object> LINE_TO_DASH = new Dictionary<LineStyle, object>
        {
            { LineStyle.ShortDash, AxDashStyle.PrivateShortDash },
            { LineStyle.Dashed, new double[] { 2, 2 } },
            { LineStyle.Dotted, AxDashStyle.Dot },
            { LineStyle.LongDash, AxDashStyle.PrivateLongDash },
            { LineStyle.DashDot, new double[] { 3, 1, 1, 1 } },
            { LineStyle.DashDotDot, new double[] { 3, 1, 1, 1, 1, 1 } },
        };
    }

    public partial class Theme
    {
        public static ThemeColorProfile ColorProfile { get; set; } = new ThemeColorProfile();
    }

    public partial class ThemeColorProfile
    {
        public AxColor WidgetHighlightColor { get; set; } = AxColor.FromArgb(51, 153, 255);
    }
}
