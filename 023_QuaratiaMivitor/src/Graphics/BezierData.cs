/*
 * Path segment ending at To, with optional handles that the converter leaves null when the source
 * marks them invalid.
 */
namespace Quaratia.Mivitor.Graphics
{
    [TsExport]
    class BezierData : PathData
    {
        public Point To { get; set; }
        public Point? LowerHandle { get; set; }
        public Point? HigherHandle { get; set; }
    }
}
