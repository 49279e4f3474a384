/*
 * Path segment that carries only its end point, To.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class LineData : PathData {
        public Point To { get; set; }
    }
}
