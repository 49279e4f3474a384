/*
 * Plain property bag for a scene item joining two ends, each given by a side with an object id or
 * by an optional point, with a line ending at each end and a connector type.
 */
namespace Quaratia.Mivitor.Graphics {
    internal class Connector : SceneItem {
        public Side StartSide { get; set; }
        public Side EndSide { get; set; }

        // Either side OR end point
        
        public string StartObjId { get; set; }
        public string EndObjId { get; set; }

        // Either side OR end point
        
        public Point? StartPoint { get; set; }
        public Point? EndPoint { get; set; }

        public LineEnding StartArrowType { get; set; }
        public LineEnding EndArrowType { get; set; }
        public ConnectorType ConnectorType { get; set; }
    }
}
