using System.Collections.Generic;
using Quaratia.Document;
using Quaratia.DocumentModel.Objects;
using Quaratia.Document.Widgets;

namespace Quaratia.DocumentAPI.Widgets
{
    /// <summary>
    /// Wrapper class for connectors.
    /// </summary>
    public class RPConnector : RPWidget
    {
        internal RPConnector(Connector c) : base(c)
        {
        }

        /// <summary>
        /// Gets the wrapped widget that the origin of this connector is attached to, if any.
        /// </summary>
        public RPWidget FromWidget
        {
            // Resolves the start object by its unique identifier in the owning diagram; returns
            // null when the connector's start is not attached.
            get
            {
                var conn = GetObjectTypedAs<Connector>();
                return conn.StartObj != null ? ParentDiagram.GetWidgetById(conn.StartObj.UniqueIdentifier) : null;
            }
        }

        /// <summary>
        /// Gets the global location of the origin of this connector.
        /// </summary>
        public RPPoint FromLocation => RPPoint.Convert(GetObjectTypedAs<Connector>().StartPoint);

        /// <summary>
        /// Gets the attachment anchor of the from widget.
        /// </summary>
        public RPShapeConnectionPoint FromConnectionPoint => RPShapeConnectionPoint.None;

        /// <summary>
        /// Gets the wrapped widget that the destination of this connector is attached to, if any.
        /// </summary>
        public RPWidget ToWidget
        {
            // Like FromWidget, but for the end of the connector, and null when the end is not
            // attached.
            get
            {
                var conn = GetObjectTypedAs<Connector>();
                return conn.EndObj != null
                    ? ParentDiagram.GetWidgetById(conn.EndObj.UniqueIdentifier)
                    : null;
            }
        }

        /// <summary>
        /// Gets the global location of the destination of this connector.
        /// </summary>
        public RPPoint ToLocation => RPPoint.Convert(GetObjectTypedAs<Connector>().EndPoint);

        /// <summary>
        /// Gets the attachment anchor of the to widget.
        /// </summary>
        public RPShapeConnectionPoint ToConnectionPoint => RPShapeConnectionPoint.None;

        /// <summary>
        /// Gets an enumerable collection of the locations of corner points for the connector.
        /// </summary>
        public IEnumerable<RPPoint> CornerLocations
        {
            // Lazily yields converted segment points, re-reading the connector each time the
            // sequence is enumerated.
            get
            {
                var conn = GetObjectTypedAs<Connector>();
                foreach (var p in conn.GetSegmentPoints())
                    yield return RPPoint.Convert(p);
            }
        }
    }
}
