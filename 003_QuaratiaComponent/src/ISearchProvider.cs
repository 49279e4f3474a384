/*
 * Contract for a source that turns search text into matches.
 */
using System.Collections.Generic;

namespace Quaratia.Component
{
    public interface ISearchProvider
    {
        IEnumerable<SearchProviderMatch> Search(string text);
    }
}
