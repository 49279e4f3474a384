/*
 * Mutable value type holding an X and a Y coordinate; copies are independent.
 */
namespace Quaratia.Mivitor.Graphics {
    internal struct Point {
        public Point(double x, double y) { 
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }
}
