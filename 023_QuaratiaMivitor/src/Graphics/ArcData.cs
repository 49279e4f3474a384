/*
 * Path segment for a circular arc, given by its center, radius, rotation, start and end angles and
 * a clockwise flag.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    class ArcData : PathData
    {
        public Point Center { get; set; }
        public double Radius { get; set; }
        public bool Clockwise { get; set; }
        public double Rotation { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }
}
