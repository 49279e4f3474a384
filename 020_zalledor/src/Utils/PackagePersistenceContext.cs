/*
 * Holds the object dictionaries for a package, starting out empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace zalledor.Utils
{
    public class PackagePersistenceContext
    {
        public IEnumerable<Dictionary<object, object>> ObjectContexts { get; private set; } = new Dictionary<object, object>[0];

        public void SetObjects(IEnumerable<Dictionary<object, object>> objects, bool lazy = false)
        {
            // Unless lazy is set, the sequence is copied into a list at once; otherwise it is
            // re-enumerated on each pass.
            ObjectContexts = !lazy ? objects.ToList() : objects;
        }
    }
}
