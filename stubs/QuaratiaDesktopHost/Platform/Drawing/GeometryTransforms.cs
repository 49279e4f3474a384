// Stand-in for the desktop application's drawing geometry (not in this repository): the point,
// size and rectangle arithmetic, the unit-box matrices of rectangles and the rotation helpers that
// the vector-scene converter (023) calls.
using System;
using Quaratia.MathLib;

namespace Quaratia.Platform.Drawing
{
    public partial struct Point
    {
        public static Point TEN => new Point(10, 10);
        public static Point INVALID => new Point(double.NaN, double.NaN);

        public bool IsInvalid => double.IsNaN(X) || double.IsNaN(Y);

        public double LengthSquare() => X * X + Y * Y;

        public double DistanceTo(Point other) => Math.Sqrt((this - other).LengthSquare());

        /// <summary>Turns the vector by a quarter turn (y grows downwards).</summary>
        public Point Rotate90(bool clockwise) => clockwise ? new Point(-Y, X) : new Point(Y, -X);

        public static Point operator *(Point p, double d) => new Point(p.X * d, p.Y * d);
        public static Point operator -(Point p) => new Point(-p.X, -p.Y);
    }

    public partial struct Size
    {
        public static Size operator /(Size a, Size b) => new Size(a.Width / b.Width, a.Height / b.Height);
        public static Size operator *(Size a, Size b) => new Size(a.Width * b.Width, a.Height * b.Height);
        public static Size operator -(Size a, Size b) => new Size(a.Width - b.Width, a.Height - b.Height);
        public static Size operator -(Size s) => new Size(-s.Width, -s.Height);
    }

    /// <summary>A box that may be turned; Matrix maps the unit box onto it.</summary>
    public partial interface IRect
    {
        double Width { get; }
        double Height { get; }
        Point Center { get; }
        Point TopLeft { get; }
        Point TopRight { get; }
        Matrix2D Matrix { get; }
    }

    public partial struct Rect : IRect
    {
        public double Left => X;
        public double Top => Y;
        public Point Center => new Point(X + Width / 2, Y + Height / 2);
        public Point TopLeft => new Point(X, Y);
        public Point TopRight => new Point(X + Width, Y);

        public Matrix2D Matrix => new Matrix2D(Width, 0, 0, Height, X, Y);

        /// <summary>
        /// Grows the rectangle by delta at the given handle: the opposite sides stay where they are.
        /// </summary>
        public Rect Resize(Size delta, Position handle)
        {
            bool left = (handle & (Position.Left | Position.TopLeft | Position.BottomLeft)) != 0;
            bool top = (handle & (Position.Top | Position.TopLeft | Position.TopRight)) != 0;
            return new Rect(left ? X - delta.Width : X, top ? Y - delta.Height : Y, Width + delta.Width, Height + delta.Height);
        }

        public static Rect operator +(Rect r, Point p) => new Rect(r.X + p.X, r.Y + p.Y, r.Width, r.Height);
        public static Rect operator -(Rect r, Point p) => new Rect(r.X - p.X, r.Y - p.Y, r.Width, r.Height);
    }

    /// <summary>A rectangle turned by Rotation degrees around its centre.</summary>
    public partial class RotatableRect : IRect
    {
        public RotatableRect(Rect rect, double rotation)
        {
            Rect = rect;
            Rotation = rotation;
        }

        public Rect Rect { get; }
        public double Rotation { get; }

        public double Width => Rect.Width;
        public double Height => Rect.Height;
        public Point Center => Rect.Center;
        public Point TopLeft => Matrix * new Point(0, 0);
        public Point TopRight => Matrix * new Point(1, 0);
        public Matrix2D Matrix => Rect.Matrix * Matrix2D.Rotation(Rotation, Rect.Center);

        public static IRect GetIrect(Rect rect, double rotation) => new RotatableRect(rect, rotation);
    }

    public static partial class DrawingFunctions
    {
        /// <summary>Turns point by angle degrees around origin.</summary>
        public static Point RotateAround(Point point, Point origin, double angle) => Matrix2D.Rotation(angle, origin) * point;
    }
}

namespace Quaratia.MathLib
{
    using Quaratia.Platform.Drawing;

    /// <summary>Affine transform: x' = M11 x + M21 y + Tx, y' = M12 x + M22 y + Ty.</summary>
    public partial struct Matrix2D
    {
        public Matrix2D(double m11, double m12, double m21, double m22, double tx, double ty)
        {
            M11 = m11;
            M12 = m12;
            M21 = m21;
            M22 = m22;
            Tx = tx;
            Ty = ty;
        }

        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double Tx { get; set; }
        public double Ty { get; set; }

        public static Point operator *(Matrix2D m, Point p)
            => new Point(m.M11 * p.X + m.M21 * p.Y + m.Tx, m.M12 * p.X + m.M22 * p.Y + m.Ty);

        /// <summary>Applies a first, then b.</summary>
        public static Matrix2D operator *(Matrix2D a, Matrix2D b)
            => new Matrix2D(a.M11 * b.M11 + a.M12 * b.M21, a.M11 * b.M12 + a.M12 * b.M22,
                            a.M21 * b.M11 + a.M22 * b.M21, a.M21 * b.M12 + a.M22 * b.M22,
                            a.Tx * b.M11 + a.Ty * b.M21 + b.Tx, a.Tx * b.M12 + a.Ty * b.M22 + b.Ty);

        public static Matrix2D Rotation(double degrees, Point origin)
        {
            double rad = degrees * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
            return new Matrix2D(cos, sin, -sin, cos, origin.X - cos * origin.X + sin * origin.Y, origin.Y - sin * origin.X - cos * origin.Y);
        }
    }
}
