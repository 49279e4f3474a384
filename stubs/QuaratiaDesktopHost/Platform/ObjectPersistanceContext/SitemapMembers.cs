// Stand-in for the desktop application's site map (not in this repository): the page ids a map holds,
// in tree order, as the generator part (011) reads them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class TreeMap
    {
        public List<Guid> PageGuids => Tree.Descendants().Select(n => n.Value).OfType<Guid>().ToList();

        public Guid GetObjectAsGuidFromNode(Node node) => node?.Value is Guid id ? id : Guid.Empty;
    }
}
