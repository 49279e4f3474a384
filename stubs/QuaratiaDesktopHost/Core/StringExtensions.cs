// Stand-in for the desktop application's core string helpers (not in this repository): the
// extensions that the parts call.
using System;

namespace Quaratia.Core
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// Replaces only the first occurrence of oldValue; the text is returned unchanged if it has none.
        /// </summary>
        public static string ReplaceFirst(this string text, string oldValue, string newValue)
        {
            var index = text.IndexOf(oldValue, StringComparison.Ordinal);
            if (index < 0)
            {
                return text;
            }

            return text.Substring(0, index) + newValue + text.Substring(index + oldValue.Length);
        }
    }
}
