/*
 * Adds a dictionary lookup that returns the value type's default when the key is absent, rather
 * than throwing.
 */
using System.Collections.Generic;

namespace BelriRen
{
    public static class DictionaryHelpers
    {
        public static TVal ValueOrDefault<TKey, TVal>(this Dictionary<TKey, TVal> dict, TKey key)
        {
            TVal result;
            if (!dict.TryGetValue(key, out result))
                return default(TVal);
            return result;
        }
    }
}
