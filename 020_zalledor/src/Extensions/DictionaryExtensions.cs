/*
 * Merges two dictionaries key by key, with a resolver choosing the value when a key is in both; by
 * default the second dictionary's value wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zalledor.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Leaves both inputs unchanged: it copies the first dictionary into a new one, then
        /// combines the second into that copy.
        /// </summary>
        public static Dictionary<TKey, TValue> Merge<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, Dictionary<TKey, TValue> other, Func<TValue, TValue, TValue>? resolver = null)
        {
            var newDict = new Dictionary<TKey, TValue>();
            foreach (var keyValue in dictionary)
            {
                newDict.Add(keyValue.Key, keyValue.Value);
            }

            Combine(newDict, other, resolver);

            return newDict;
        }

        public static void Combine<TKey, TValue>(this Dictionary<TKey, TValue> first, Dictionary<TKey, TValue> second, Func<TValue, TValue, TValue>? resolver = null)
        {
            // Example: first {a:1} and second {a:2, b:3} give {a:2, b:3} with the default, or
            // {a:3, b:3} with a summing resolver.
            resolver ??= (val1, val2) => val2;

            foreach (var pair in second)
            {
                if (first.TryGetValue(pair.Key, out var val))
                {
                    var resolved = resolver(val, pair.Value); // Use the custom resolution logic
                    first[pair.Key] = resolved;        // Assign the resolved value
                }
                else
                {
                    first.Add(pair.Key, pair.Value);   // Add new key-value pairs from second
                }
            }
        }
    }
}
