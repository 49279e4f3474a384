namespace AxshareCleanup
{
    public static class ListExtensions
    {
        /// <summary>
        /// Splits the list into consecutive parts of at most size items, in order; the last part holds the rest.
        /// </summary>
        public static IEnumerable<IList<T>> Partition<T>(this IList<T> source, int size)
        {
            for (var i = 0; i < source.Count; i += size)
            {
                yield return source.Skip(i).Take(size).ToList();
            }
        }
    }
}
