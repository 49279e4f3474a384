/*
 * Represents an action's clickable rectangle as start and end points plus a size, and writes it
 * back to an ExpoAction.
 */
using ValdeRo.Model.NH.Expo;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    public class Hotspot
    {
        public Point Start { get; set; }
        public Point End { get; set; }
        public Dimensions Dimensions { get; set; }
        public Hotspot() { Start = new Point(); End = new Point(); Dimensions = new Dimensions(); }

        public Hotspot(int startX, int startY, int endX, int endY, Dimensions projectDimensions, int width, int height)
        {
            Start = new Point(startX, startY);
            End = new Point(endX, endY);
            Dimensions = new Dimensions(width, height);
        }

        public Hotspot(Point start, Point end, Dimensions projectDimensions, Dimensions currDimensions)
        {
            Start = start; End = end; Dimensions = currDimensions;
        }

        /// <summary>
        /// End is derived from the size: x 10, y 20, width 100 and height 50 give End (110, 70).
        /// </summary>
        public Hotspot (int x, int y, int width, int height)
        {
            Start = new Point(x, y);
            End = new Point(x + width, y + height);
            Dimensions = new Dimensions(width, height);
        }

        /// <summary>
        /// Writes only Start and Dimensions, so End must agree with them to round-trip; Action.Get
        /// rebuilds End through the constructor above.
        /// </summary>
        public void Apply(ExpoAction action)
        {
            action.X = Start.X;
            action.Y = Start.Y;
            action.Width = Dimensions.Width;
            action.Height = Dimensions.Height;
        }
    }

    /// <summary>
    /// Point is a value type, so assigning a Point copies it.
    /// </summary>
    public struct Point
    {
        public int X { get; set; }
        public int Y { get; set; }
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }
}
