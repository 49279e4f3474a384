/*
 * Vector shape given by a center point and one radius value.
 */
using Newtonsoft.Json;

namespace Quaratia.Mivitor.Graphics {
    internal class EllipseShape : VectorShape {
        public Point Center { get; set; }
        public double Radius { get; set; }
    }
}
