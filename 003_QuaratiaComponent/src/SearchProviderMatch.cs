/*
 * A raw hit from a search provider: the start offset and length within the searched string.
 */
namespace Quaratia.Component
{
    public class SearchProviderMatch
    {
        public SearchProviderMatch(int startIndex, int length)
        {
            StartIndex = startIndex;
            Length = length;
        }

        public readonly int StartIndex;
        public readonly int Length;
    }
}
