/*
 * Public wrapper for a page, adding nothing beyond the shared diagram package behavior.
 */
using Quaratia.Document;
using Quaratia.DocumentModel;

namespace Quaratia.DocumentAPI
{
	public class RPPage : RPDiagramPackage
	{
		internal RPPage(Page p,  RPDocument doc)
			: base(p, doc) { }
	}
}
