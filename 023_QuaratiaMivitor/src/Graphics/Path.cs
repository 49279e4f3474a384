/*
 * One sub-path: its ordered segments, whether it closes, and a decoration at each end.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class Path {
        public LineEnding StartDecoration { get; set; }
        public LineEnding EndDecoration { get; set; }
        public bool Closed { get; set; }

        public PathData[] Data { get; set; }
    }
}
