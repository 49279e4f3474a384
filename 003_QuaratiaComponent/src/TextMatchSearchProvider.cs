/*
 * Finds every occurrence of a fixed string in a given text, overlaps included, optionally ignoring
 * case by lowercasing both sides.
 */
using System.Collections.Generic;

namespace Quaratia.Component
{
    public class TextMatchSearchProvider : ISearchProvider
    {
        /// <summary>
        /// Defaults to an empty search string with case-sensitive matching.
        /// </summary>
        public TextMatchSearchProvider()
        {
            ToFind = "";
            MatchCase = true;
        }
        public bool MatchCase { get; set; }

        public string ToFind { get; set; }

        private string CasedToFind
        {
            get
            {
                return MatchCase ? ToFind : ToFind.ToLower();
            }
        }

        public bool SearchAllAtOnce { get; set; }

        /// <summary>
        /// Restarts IndexOf one character past each hit, so overlapping hits are reported: finding
        /// "aa" in "aaa" yields offsets 0 and 1. Null or empty text yields nothing.
        /// </summary>
        private IEnumerable<SearchProviderMatch> SearchEnumerable(string text)
        {
            if (text.IsNullOrEmpty()) yield break;

            var strIndex = 0;

            while (strIndex >= 0 && strIndex < text.Length)
            {
                var matchingText = MatchCase ? text : text.ToLower();
                strIndex = matchingText.IndexOf(CasedToFind, strIndex);

                if (strIndex >= 0)
                {
                    yield return new SearchProviderMatch(strIndex, ToFind.Length);
                    strIndex++;
                }
            }
        }

        /// <summary>
        /// With SearchAllAtOnce, the hits are collected into a list immediately; otherwise they are
        /// produced lazily as the caller enumerates.
        /// </summary>
        public IEnumerable<SearchProviderMatch> Search(string text)
        {
            if (SearchAllAtOnce)
            {
                var matches = new List<SearchProviderMatch>(SearchEnumerable(text));
                return matches;
            }

            return SearchEnumerable(text);
        }
    }
}
