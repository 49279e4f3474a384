namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Polyline; the end, control point and ending arrays run in parallel.
    /// </summary>
    internal class LineShape : VectorShape {
        public Point[] EndPoints { get; set; }  // End points of polyline segments
        public Point[] ControlPoints { get; set; }
        public LineEnding[] Endings { get; set; }
    }
}
