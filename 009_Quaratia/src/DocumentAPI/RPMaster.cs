/*
 * Public wrapper for a master, adding nothing beyond the shared diagram package behavior.
 */
using Quaratia.Document;
using Quaratia.DocumentModel;
using Quaratia.Platform;

namespace Quaratia.DocumentAPI
{
	public class RPMaster : RPDiagramPackage
	{
		internal RPMaster(Master m, RPDocument doc)
			: base(m, doc) { }
	}
}
