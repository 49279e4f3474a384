// Stand-in for the desktop application's sequence helpers, Quaratia.Linq (not in this repository).
// Where a helper has the name of a System.Linq operator, it takes one more optional argument, so
// a file that imports both namespaces binds to System.Linq instead of finding two equal candidates.
using System;
using System.Collections.Generic;
using Sys = System.Linq.Enumerable;

namespace Quaratia.Linq
{
    public static partial class Enumerable
    {
        public static IEnumerable<T> Where<T>(this IEnumerable<T> source, Func<T, bool> predicate, bool hostVariant = true)
            => Sys.Where(source, predicate);

        public static IEnumerable<TResult> Select<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector, bool hostVariant = true)
            => Sys.Select(source, selector);

        public static IEnumerable<TResult> SelectMany<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, IEnumerable<TResult>> selector, bool hostVariant = true)
            => Sys.SelectMany(source, selector);

        public static IEnumerable<T> Union<T>(this IEnumerable<T> first, IEnumerable<T> second, bool hostVariant = true)
            => Sys.Union(first, second);

        public static IEnumerable<T> TakeWhile<T>(this IEnumerable<T> source, Func<T, bool> predicate, bool hostVariant = true)
            => Sys.TakeWhile(source, predicate);

        public static T First<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.First(source);

        public static T First<T>(this IEnumerable<T> source, Func<T, bool> predicate, bool hostVariant = true) => Sys.First(source, predicate);

        public static T FirstOrDefault<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.FirstOrDefault(source);

        public static T FirstOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate, bool hostVariant = true) => Sys.FirstOrDefault(source, predicate);

        public static bool Any<T>(this IEnumerable<T> source, Func<T, bool> predicate, bool hostVariant = true) => Sys.Any(source, predicate);

        public static int Count<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.Count(source);

        public static List<T> ToList<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.ToList(source);

        public static IEnumerable<T> WhereNot<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            foreach (var item in source)
                if (!predicate(item))
                    yield return item;
        }

        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source) where T : class
        {
            foreach (var item in source)
                if (item != null)
                    yield return item;
        }

        public static IEnumerable<T> NotIn<T>(this IEnumerable<T> source, IEnumerable<T> excluded)
        {
            var set = new HashSet<T>(excluded);
            foreach (var item in source)
                if (!set.Contains(item))
                    yield return item;
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source) => !Sys.Any(source);

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !Sys.Any(source);

        public static List<T> ToEnumList<T>(this T item) => new List<T> { item };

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
