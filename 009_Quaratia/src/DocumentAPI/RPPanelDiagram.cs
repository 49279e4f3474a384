/*
 * Wraps a panel diagram as a diagram and adds read access to its name from the underlying model
 * object.
 */
using Quaratia.Document;
using Quaratia.DocumentModel;

namespace Quaratia.DocumentAPI
{
	public class RPPanelDiagram : RPDiagram
	{
		internal RPPanelDiagram(PanelDiagram pd)
			: base(pd) { }

		public string DiagramName {
			get { return GetObjectTypedAs<PanelDiagram>().Name; }
		}
	}
}
