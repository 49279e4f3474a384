/*
 * Wraps a repeatable diagram as a diagram, adding only a read of its name from the underlying
 * model object.
 */
using Quaratia.Document;
using Quaratia.DocumentModel;

namespace Quaratia.DocumentAPI
{
	public class RPRepeatableDiagram : RPDiagram
	{
		internal RPRepeatableDiagram(RepeatableDiagram pd)
			: base(pd) { }

		public string DiagramName {
			get { return GetObjectTypedAs<RepeatableDiagram>().Name; }
		}
	}
}
