/*
 * Pairs a search hit with the text meant to replace it, for ReplaceMatch handlers.
 */
namespace Quaratia.Component
{
    public class ReplaceInfo
    {
        public ReplaceInfo(SearchMatchInfo match, string replaceText)
        {
            SearchMatch = match;
            ReplaceText = replaceText;
        }

        public SearchMatchInfo SearchMatch { get; }

        public string ReplaceText { get; }
    }
}
