// Stand-in for the desktop application's drawing geometry (not in this repository): points, sizes
// and rectangles in document units.
using System;
using System.Collections.Generic;

namespace Quaratia.Platform.Drawing
{
    public partial struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public static Point EMPTY => new Point(0, 0);

        public bool IsEmptyPoint => double.IsNaN(X) && double.IsNaN(Y);

        public static Point operator +(Point a, Point b) => new Point(a.X + b.X, a.Y + b.Y);
        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point a, Point b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Point a, Point b) => !(a == b);

        public override bool Equals(object obj) => obj is Point p && p == this;
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => X + ", " + Y;
    }

    public partial struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }

        public static Size EMPTY => new Size(0, 0);
        public static Size ONE => new Size(1, 1);

        public bool IsEmptySize => Width == 0 && Height == 0;

        public Size Round() => new Size(Math.Round(Width), Math.Round(Height));
        public Size Floor() => new Size(Math.Floor(Width), Math.Floor(Height));
        public Size Max(Size other) => new Size(Math.Max(Width, other.Width), Math.Max(Height, other.Height));

        public static Size operator +(Size s, double d) => new Size(s.Width + d, s.Height + d);
        public static Size operator /(Size s, double d) => new Size(s.Width / d, s.Height / d);
        public static bool operator ==(Size a, Size b) => a.Width == b.Width && a.Height == b.Height;
        public static bool operator !=(Size a, Size b) => !(a == b);

        public override bool Equals(object obj) => obj is Size s && s == this;
        public override int GetHashCode() => HashCode.Combine(Width, Height);
        public override string ToString() => Width + " x " + Height;
    }

    public partial struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public double Right => X + Width;
        public double Bottom => Y + Height;

        public Point Location { get => new Point(X, Y); set { X = value.X; Y = value.Y; } }

        public Size Size
        {
            get { return new Size(Width, Height); }
            set { Width = value.Width; Height = value.Height; }
        }

        /// <summary>Grows the rectangle by the size on every side.</summary>
        public static Rect operator +(Rect r, Size s) => new Rect(r.X - s.Width, r.Y - s.Height, r.Width + 2 * s.Width, r.Height + 2 * s.Height);

        public static Rect Union(Rect a, Rect b)
        {
            var x = Math.Min(a.X, b.X);
            var y = Math.Min(a.Y, b.Y);
            return new Rect(x, y, Math.Max(a.Right, b.Right) - x, Math.Max(a.Bottom, b.Bottom) - y);
        }

        /// <summary>Maps the rectangle through the graphics' current transform.</summary>
        public Rect WorldToDevice(IGraphics g)
        {
            var topLeft = g.WorldToDevice(Location);
            var bottomRight = g.WorldToDevice(new Point(Right, Bottom));
            return new Rect(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
        }

        public override string ToString() => X + "/" + Y + "/" + Width + "/" + Height;
    }

    public static partial class RectFunctions
    {
        public static Rect BoundingRect(this IEnumerable<Rect> rects)
        {
            Rect? result = null;
            foreach (var r in rects)
                result = result == null ? r : Rect.Union(result.Value, r);
            return result ?? new Rect();
        }
    }
}
