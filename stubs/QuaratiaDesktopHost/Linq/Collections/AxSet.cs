// Stand-in for the desktop application's set collection, Quaratia.Linq.Collections.AxSet (not in this
// repository): a hash set that can be copied from another.
using System.Collections.Generic;

namespace Quaratia.Linq.Collections
{
    public partial class AxSet<T> : HashSet<T>
    {
        public AxSet() { }

        public AxSet(IEnumerable<T> items) : base(items ?? new T[0]) { }
    }
}
