/*
 * Lowercases only the first character using invariant culture, returning null or empty input as
 * is; "FooBar" becomes "fooBar".
 */
using System;

namespace Quaratia.Mivitor.Extensions {
    internal static class StringExtensions {
        internal static string ToCamelCase(this string s) {
            if (string.IsNullOrEmpty(s)) {
                return s;
            }

            return Char.ToLowerInvariant(s[0]) + s.Substring(1);
        }
    }
}
