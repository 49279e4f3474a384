// Stand-in for the desktop application's sequence helpers, Quaratia.Linq (not in this repository).
using System.Collections.Generic;

namespace Quaratia.Linq
{
    public static partial class Enumerable
    {
        /// <summary>True when every item equals the first; an empty sequence gives true.</summary>
        public static bool AllEqual<T>(this IEnumerable<T> source)
        {
            var comparer = EqualityComparer<T>.Default;
            bool first = true;
            T firstItem = default;
            foreach (var item in source)
            {
                if (first)
                {
                    firstItem = item;
                    first = false;
                }
                else if (!comparer.Equals(firstItem, item))
                    return false;
            }
            return true;
        }
    }
}
