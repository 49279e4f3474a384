/*
 * Returns the value stored under a key, or the type's default when the key is absent, instead of
 * throwing.
 */
namespace zalledor.Utils
{
    public static class DictionaryAdditions
    {
        public static TVal? Get<TKey,TVal>(this IDictionary<TKey, TVal> dict, TKey key)
        {
            return dict.TryGetValue(key, out var val) ? val : default;
        }
    }
}
