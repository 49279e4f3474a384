// Stand-in for the desktop application's vector path (Quaratia.Platform.Drawing.AxGraphicsPath, not in
// this repository): a list of segments (lines, Béziers, arcs, ellipses, close marks) with the
// geometry helpers the Windows platform (010) calls to build Direct2D geometries from it.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.Model.Geometry;

namespace Quaratia.Platform.Drawing
{
    public partial class AxGraphicsPath
    {
        public List<PathData> PathInfo { get; } = new List<PathData>();

        public abstract partial class PathData
        {
            public abstract PathDataType PathType { get; }
            public abstract Point StartPoint();
            public virtual Point EndPoint() => StartPoint();
        }

        public partial class LineData : PathData
        {
            public Point Start { get; set; }
            public Point End { get; set; }
            public override PathDataType PathType => PathDataType.Line;
            public override Point StartPoint() => Start;
            public override Point EndPoint() => End;
        }

        public partial class BezierData : PathData
        {
            public Point[] ControlPoints { get; set; } = new Point[4];
            public override PathDataType PathType => PathDataType.Bezier;
            public override Point StartPoint() => ControlPoints[0];
            public override Point EndPoint() => ControlPoints[ControlPoints.Length - 1];
        }

        public partial class PolyBezierData : PathData
        {
            public Point Start { get; set; }
            public Point[] ControlPoints { get; set; } = new Point[0];
            public override PathDataType PathType => PathDataType.PolyBezier;
            public override Point StartPoint() => Start;
            public override Point EndPoint() => ControlPoints.Length == 0 ? Start : ControlPoints[ControlPoints.Length - 1];
        }

        /// <summary>An arc of the ellipse in the box (X, Y, Width, Height), StartAngle and SweepAngle in degrees.</summary>
        public partial class ArcData : PathData
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double StartAngle { get; set; }
            public double SweepAngle { get; set; }
            public override PathDataType PathType => PathDataType.Arc;
            private Point At(double degrees)
            {
                var radians = degrees * Math.PI / 180;
                return new Point(X + Width / 2 * (1 + Math.Cos(radians)), Y + Height / 2 * (1 + Math.Sin(radians)));
            }
            public override Point StartPoint() => At(StartAngle);
            public override Point EndPoint() => At(StartAngle + SweepAngle);
        }

        /// <summary>A full ellipse in the box (X, Y, Width, Height), starting at its rightmost point.</summary>
        public partial class EllipseData : PathData
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public override PathDataType PathType => PathDataType.Ellipse;
            public override Point StartPoint() => new Point(X + Width, Y + Height / 2);
        }

        /// <summary>An arc from (StartX, StartY) to (EndX, EndY) around (CentreX, CentreY).</summary>
        public partial class TrueArcData : PathData
        {
            public double StartX { get; set; }
            public double StartY { get; set; }
            public double EndX { get; set; }
            public double EndY { get; set; }
            public double CentreX { get; set; }
            public double CentreY { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double Rotation { get; set; }
            public bool AntiClockwise { get; set; }
            public double StartAngleRadians => Math.Atan2(StartY - CentreY, StartX - CentreX);
            public double EndAngleRadians => Math.Atan2(EndY - CentreY, EndX - CentreX);
            public override PathDataType PathType => PathDataType.TrueArc;
            public override Point StartPoint() => new Point(StartX, StartY);
            public override Point EndPoint() => new Point(EndX, EndY);
        }

        public partial class ClosePath : PathData
        {
            public Point Start { get; set; }
            public override PathDataType PathType => PathDataType.Close;
            public override Point StartPoint() => Start;
        }

        /// <summary>A closed path through the points.</summary>
        public static AxGraphicsPath GetClosedPath(params Point[] points)
        {
            var path = new AxGraphicsPath();
            for (var i = 1; i < points.Length; i++)
                path.PathInfo.Add(new LineData { Start = points[i - 1], End = points[i] });
            if (points.Length > 0)
                path.PathInfo.Add(new LineData { Start = points[points.Length - 1], End = points[0] });
            path.PathInfo.Add(new ClosePath { Start = points.FirstOrDefault() });
            return path;
        }

        /// <summary>The rectangle turned by rotation degrees around its centre, as a closed path.</summary>
        public static AxGraphicsPath GetRect(IRect rect, double rotation)
        {
            var m = rect.Matrix;
            var corners = new[] { m * new Point(0, 0), m * new Point(1, 0), m * new Point(1, 1), m * new Point(0, 1) };
            if (rotation != 0)
            {
                var matrix = Quaratia.MathLib.Matrix2D.Rotation(rotation, rect.Center);
                corners = corners.Select(p => matrix * p).ToArray();
            }
            return GetClosedPath(corners);
        }

        /// <summary>The outer rectangle and the inner one, so that an alternate fill leaves the inner one out.</summary>
        public static List<AxGraphicsPath> GetExcludeClip(IRect rect, IRect outer) =>
            new List<AxGraphicsPath> { GetRect(outer.BoundingRect, 0), GetRect(rect.BoundingRect, 0) };

        /// <summary>Moves a horizontal or vertical segment onto pixel centres for odd widths and pixel edges for even ones.</summary>
        public static void PixelAlignLineSegment(Point pt1, Point pt2, double width, out Point aligned1, out Point aligned2)
        {
            var offset = Math.Round(width) % 2 == 1 ? 0.5 : 0;
            double Snap(double v) => Math.Floor(v) + offset;
            aligned1 = pt1;
            aligned2 = pt2;
            if (pt1.Y == pt2.Y)
            {
                aligned1 = new Point(pt1.X, Snap(pt1.Y));
                aligned2 = new Point(pt2.X, Snap(pt2.Y));
            }
            else if (pt1.X == pt2.X)
            {
                aligned1 = new Point(Snap(pt1.X), pt1.Y);
                aligned2 = new Point(Snap(pt2.X), pt2.Y);
            }
        }

        /// <summary>
        /// One cubic Bézier [start, c1, c2, end] for the circular arc from start to end around the
        /// centre, turning the short way in the given direction.
        /// </summary>
        public static Point[] TrueArcToBezier(Point start, Point end, double centreX, double centreY, bool antiClockwise)
        {
            var a1 = Math.Atan2(start.Y - centreY, start.X - centreX);
            var a2 = Math.Atan2(end.Y - centreY, end.X - centreX);
            var sweep = a2 - a1;
            if (antiClockwise && sweep > 0) sweep -= 2 * Math.PI;
            if (!antiClockwise && sweep < 0) sweep += 2 * Math.PI;
            var radius = Math.Sqrt((start.X - centreX) * (start.X - centreX) + (start.Y - centreY) * (start.Y - centreY));
            var k = 4d / 3d * Math.Tan(sweep / 4) * radius;
            var c1 = new Point(start.X - k * Math.Sin(a1), start.Y + k * Math.Cos(a1));
            var c2 = new Point(end.X + k * Math.Sin(a2), end.Y - k * Math.Cos(a2));
            return new[] { start, c1, c2, end };
        }
    }

    public static partial class TrueArcSegment
    {
        /// <summary>The angle brought into [0, 2π).</summary>
        public static double ReRange(double radians)
        {
            var full = 2 * Math.PI;
            radians %= full;
            return radians < 0 ? radians + full : radians;
        }
    }
}
