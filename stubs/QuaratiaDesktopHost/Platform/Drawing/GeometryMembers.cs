// Stand-in for the desktop application's geometry and number helpers (not in this repository): the
// operators and functions on points, sizes, rectangles, matrices and numbers that the Windows
// platform (010) calls, each computing its result from its inputs.
using System;
using System.Collections.Generic;
using System.Linq;
using Quaratia.MathLib;

namespace Quaratia.Platform.Drawing
{
    public partial struct Point
    {
        public static Point operator /(Point p, double d) => new Point(p.X / d, p.Y / d);
        public static Point operator +(Point p, Size s) => new Point(p.X + s.Width, p.Y + s.Height);
        public static Point operator /(Point p, Size s) => new Point(p.X / s.Width, p.Y / s.Height);
        public static implicit operator Point((double X, double Y) t) => new Point(t.X, t.Y);

        public Point Round(int digits, MidpointRounding mode) => new Point(Math.Round(X, digits, mode), Math.Round(Y, digits, mode));
        public Point Floor() => new Point(Math.Floor(X), Math.Floor(Y));
        public double L2Norm() => Math.Sqrt(X * X + Y * Y);
    }

    public partial struct Size
    {
        public static Size operator *(Size s, double d) => new Size(s.Width * d, s.Height * d);
        public static Size operator +(Size a, Size b) => new Size(a.Width + b.Width, a.Height + b.Height);
        public static implicit operator Size((double Width, double Height) t) => new Size(t.Width, t.Height);

        public Size Round(int digits, MidpointRounding mode) => new Size(Math.Round(Width, digits, mode), Math.Round(Height, digits, mode));
        public Rect AtOrigin() => new Rect(Point.EMPTY, this);
    }

    public partial struct Rect
    {
        public static readonly Rect EMPTY = new Rect(0, 0, 0, 0);

        public Rect(double x, double y, Size size) : this(x, y, size.Width, size.Height) { }

        public static implicit operator Rect((Point Location, Size Size) t) => new Rect(t.Location, t.Size);
        public static Rect operator *(Rect r, double d) => new Rect(r.X * d, r.Y * d, r.Width * d, r.Height * d);
        public static Rect? operator *(Rect? r, double d) => r == null ? null : r.Value * d;
        public static Rect? operator -(Rect? r, Point p) => r == null ? null : r.Value - p;
        public static Rect operator /(Rect r, double d) => new Rect(r.X / d, r.Y / d, r.Width / d, r.Height / d);
        public static Rect operator +(Rect r, double d) => r + new Size(d, d);
        public static bool operator ==(Rect a, Rect b) => a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object obj) => obj is Rect r && r == this;
        public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);

        public Point BottomLeft => new Point(X, Y + Height);
        public Point BottomRight => new Point(X + Width, Y + Height);
        public double Area => Width * Height;
        public Rect AtOrigin => new Rect(Point.EMPTY, Size);
        public bool IsInvalid => double.IsNaN(X) || double.IsNaN(Y) || double.IsNaN(Width) || double.IsNaN(Height);

        public Rect AtLocation(Point location) => new Rect(location, Size);
        public bool IsEmpty(bool allowZeroArea = true) => allowZeroArea ? Width <= 0 && Height <= 0 : Width <= 0 || Height <= 0;
        public bool Contains(Point p) => p.X >= X && p.Y >= Y && p.X < Right && p.Y < Bottom;
        public bool Contains(Rect r) => r.X >= X && r.Y >= Y && r.Right <= Right && r.Bottom <= Bottom;
        public bool Intersects(Rect r) => r.X < Right && X < r.Right && r.Y < Bottom && Y < r.Bottom;

        public Rect Intersection(Rect r)
        {
            var x = Math.Max(X, r.X);
            var y = Math.Max(Y, r.Y);
            var right = Math.Min(Right, r.Right);
            var bottom = Math.Min(Bottom, r.Bottom);
            return right < x || bottom < y ? EMPTY : new Rect(x, y, right - x, bottom - y);
        }

        public Rect Floor() => new Rect(Math.Floor(X), Math.Floor(Y), Math.Floor(Width), Math.Floor(Height));

        /// <summary>The smallest rectangle with whole coordinates (to the given digits) that holds this one.</summary>
        public Rect RoundOut(int digits = 0)
        {
            var scale = Math.Pow(10, digits);
            var x = Math.Floor(X * scale) / scale;
            var y = Math.Floor(Y * scale) / scale;
            return new Rect(x, y, Math.Ceiling(Right * scale) / scale - x, Math.Ceiling(Bottom * scale) / scale - y);
        }

        public Rect RoundAway(int digits) => new Rect(Math.Round(X, digits, MidpointRounding.AwayFromZero), Math.Round(Y, digits, MidpointRounding.AwayFromZero),
            Math.Round(Width, digits, MidpointRounding.AwayFromZero), Math.Round(Height, digits, MidpointRounding.AwayFromZero));

        /// <summary>The rectangle grown so that a shadow's offset and blur and a blur's radius stay inside it.</summary>
        public Rect ExpandedByEffects(Shadow shadow, Blur blur)
        {
            var result = this;
            if (shadow != null && shadow.On)
            {
                var grow = shadow.BlurRadius + shadow.Spread;
                var shadowRect = new Rect(X + shadow.OffsetX - grow, Y + shadow.OffsetY - grow, Width + 2 * grow, Height + 2 * grow);
                result = Union(result, shadowRect);
            }
            if (blur != null && blur.On)
                result = result + blur.Radius;
            return result;
        }
    }

    public partial interface IRect
    {
        Rect BoundingRect
        {
            get
            {
                var m = Matrix;
                var corners = new[] { new Point(0, 0), new Point(1, 0), new Point(0, 1), new Point(1, 1) }.Select(p => m * p).ToList();
                var x = corners.Min(p => p.X);
                var y = corners.Min(p => p.Y);
                return new Rect(x, y, corners.Max(p => p.X) - x, corners.Max(p => p.Y) - y);
            }
        }

        Size Size => new Size(Width, Height);

        IRect IRectAtOrigin => RotatableRect.GetIrect(new Rect(Point.EMPTY, Size), 0);
    }

    public partial class Shadow
    {
        public double OffsetX => Offset.X;
        public double OffsetY => Offset.Y;
    }

    public static partial class DrawingFunctions
    {
        /// <summary>The rectangle of rect's size centred in area.</summary>
        public static Rect Center(Rect rect, Rect area) => new Rect(area.Center.X - rect.Width / 2, area.Center.Y - rect.Height / 2, rect.Width, rect.Height);

        public static bool Contains(IEnumerable<Rect> rects, Point p) => rects != null && rects.Any(r => r.Contains(p));

        /// <summary>True when one of the rectangles holds the point (edges included when asked).</summary>
        public static bool Contains(this IEnumerable<Rect> rects, Point p, bool includeEdges) =>
            rects != null && rects.Any(r => includeEdges ? p.X >= r.X && p.Y >= r.Y && p.X <= r.Right && p.Y <= r.Bottom : r.Contains(p));
    }
}

namespace Quaratia.MathLib
{
    using Quaratia.Platform.Drawing;

    public partial struct Matrix2D
    {
        public static Matrix2D Identity => new Matrix2D(1, 0, 0, 1, 0, 0);

        public static Matrix2D Translation(double x, double y) => new Matrix2D(1, 0, 0, 1, x, y);

        public bool IsIdentity() => M11 == 1 && M12 == 0 && M21 == 0 && M22 == 1 && Tx == 0 && Ty == 0;

        /// <summary>The matrix that undoes this one (the identity's inverse when it cannot be undone).</summary>
        public Matrix2D Inverse()
        {
            var det = M11 * M22 - M12 * M21;
            if (det == 0) return Identity;
            return new Matrix2D(M22 / det, -M12 / det, -M21 / det, M11 / det, (M21 * Ty - M22 * Tx) / det, (M12 * Tx - M11 * Ty) / det);
        }

        public bool IsInvalid() => double.IsNaN(M11) || double.IsNaN(M12) || double.IsNaN(M21) || double.IsNaN(M22) || double.IsNaN(Tx) || double.IsNaN(Ty);
    }

    public static partial class MathAdditions
    {
        public const double DELTA = 1e-5;

        public static bool DeltaEquals(this double a, double b, double delta = DELTA) => Math.Abs(a - b) < delta;
        public static bool DeltaEquals(this float a, float b, float delta = (float)DELTA) => Math.Abs(a - b) < delta;
        public static bool DeltaEqualsZero(this double a, double delta = DELTA) => Math.Abs(a) < delta;
        public static bool DeltaEqualsZero(this float a, float delta = (float)DELTA) => Math.Abs(a) < delta;
        public static bool DeltaEqualsOne(this double a, double delta = DELTA) => Math.Abs(a - 1) < delta;
        public static double Floor(double value) => Math.Floor(value);
        public static double ToRadian(this double degrees) => degrees * Math.PI / 180;
        public static bool IsNan(this double value) => double.IsNaN(value);

        /// <summary>The value kept within [min, max].</summary>
        public static double Trap(this double value, double min, double max) => Math.Min(Math.Max(value, min), max);

        public static int Max(this int a, int b) => Math.Max(a, b);
        public static double Max(this double a, double b) => Math.Max(a, b);
        public static int Abs(this int a) => Math.Abs(a);

        /// <summary>Screen pixels (96 per inch) to points (72 per inch), and back.</summary>
        public static double PixelsToPoints(this double pixels) => pixels * 72d / 96d;
        public static double? PixelsToPoints(this double? pixels) => pixels * 72d / 96d;
        public static double PointsToPixels(this double points) => points * 96d / 72d;

        public static bool IsWin32Infinite(this uint value) => value == uint.MaxValue;
        public static uint ToSafeUInt32(this IntPtr value) => unchecked((uint)value.ToInt64());

        public static void BreakInt32Into16(this IntPtr value, out int high, out int low)
        {
            var v = unchecked((int)value.ToInt64());
            high = (v >> 16) & 0xFFFF;
            low = v & 0xFFFF;
        }
    }
}
