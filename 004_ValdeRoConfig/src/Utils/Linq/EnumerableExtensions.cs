using System.Runtime.CompilerServices;

namespace ValdeRo.Config.Utils.Linq;

/// <summary>
/// Helpful Enumerable query extensions.
/// </summary>
public static class EnumerableExtensions {
    /// <summary>
    /// Orders a source list based on the items in a target list that 
    /// feed the ordering. For example - to order by a user order that is
    /// a list of strings sort a list of string.
    /// </summary>
    /// <typeparam name="TSource">Type of the target list object</typeparam>
    /// <typeparam name="TOrder">The type of the ordering list</typeparam>
    /// <param name="source">The list to be ordered</param>
    /// <param name="order">The list used to order the source list.</param>
    /// <param name="selector">Specify how the source is to be sorted based on the order. The target that is returned is used to compare with the order list items.</param>
    /// <returns>An order list of the source items.</returns>
    public static IEnumerable<TSource> OrderBySequence<TSource, TOrder>(this IEnumerable<TSource> source, IEnumerable<TOrder> order,
                                                            Func<TSource, TOrder> selector) {

        // The identity selector compares the selected source value directly with each order item.
        return source.OrderBySequence(order, selector, selector => selector);
    }

    /// <summary>
    /// Orders a source list by the order of another objects combined with a key selector.
    /// An example of this is to order a source list by one that contains a foreign key -
    /// each key order is preserved but the contained models are sorted by their foreign key.
    /// </summary>
    /// <typeparam name="TSource">The source type</typeparam>
    /// <typeparam name="TOrder">The order type</typeparam>
    /// <typeparam name="TKey">The key property passed as a basis for ordering the source.</typeparam>
    /// <param name="source">List of items to be ordered</param>
    /// <param name="order">List of items that drive ordering</param>
    /// <param name="sourceKeySelector">The value used to order sources with</param>
    /// <param name="orderKeySelector">The value for the source key to order by</param>
    /// <returns>Ordered list</returns>
    public static IEnumerable<TSource> OrderBySequence<TSource, TOrder, TKey>(this IEnumerable<TSource> source, IEnumerable<TOrder> order,
                                                                Func<TSource, TKey> sourceKeySelector, Func<TOrder, TKey> orderKeySelector) {

        // The source is read once into a lookup, so each source item is yielded once per matching
        // order item; source items whose key is absent from the order are dropped.
        var sourceLookup = source.ToLookup(sourceKeySelector);

        foreach (var orderItem in order) {
            var key = orderKeySelector(orderItem);
            // A missing key yields an empty group rather than throwing.
            foreach (var s in sourceLookup[key])
                yield return s;
        }
    }

    /// <summary>
    /// Orders the source source list based on an order list where you can
    /// provide your own comparison function..
    /// </summary>
    /// <typeparam name="TSource">Type of the target list object</typeparam>
    /// <typeparam name="TOrder">The type of the ordering list</typeparam>
    /// <param name="source">The list to be ordered</param>
    /// <param name="order">The list used to order the source list.</param>
    /// <param name="compare">Comparison function that returns a bool to indicate whether the item matches.</param>
    /// <returns>An order list of the source items.</returns>
    public static IEnumerable<TSource> OrderBySequence<TSource, TOrder>(this IEnumerable<TSource> source, IEnumerable<TOrder> order,
                                                            Func<TSource, TOrder, bool> compare) {
        // The result is lazy; nothing runs until it is enumerated.
        using var e = order.GetEnumerator();
        while (e.MoveNext()) {
            var orderItem = e.Current;
            // The source is scanned again for every order item, so this costs source times order
            // comparisons and the source must be re-enumerable. An item matching several order
            // entries is yielded several times.
            foreach (var s in source.Where(src => compare(src, orderItem)))
                yield return s;
        }
    }
}
