// Stand-in for the desktop application's sequence helpers, Quaratia.Linq (not in this repository).
// As in the other parts of this class, a helper with the name of a System.Linq operator takes one
// more optional argument, so a file that imports both namespaces binds to System.Linq.
using System;
using System.Collections.Generic;
using Sys = System.Linq.Enumerable;

namespace Quaratia.Linq
{
    public static partial class Enumerable
    {
        public static IEnumerable<T> Where<T>(this IEnumerable<T> source, Func<T, bool> predicate, bool hostVariant = true)
            => Sys.Where(source, predicate);
    }
}
