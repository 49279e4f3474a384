/*
 * Looks up a dictionary key, returning the type's default instead of throwing when absent.
 */
namespace NotificationEmailer;

public static class DictionaryHelpers
{
    public static TVal? ValueOrDefault<TKey, TVal>(this Dictionary<TKey, TVal> dict, TKey key)
    {
        if (!dict.TryGetValue(key, out var value))
        {
            // For value types TVal? stays TVal, so an int lookup yields 0, not null.
            return default;
        }

        return value;
    }
}
