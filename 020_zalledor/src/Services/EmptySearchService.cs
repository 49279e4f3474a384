/*
 * Search service that reports itself disabled for every user and answers any deep search with a
 * new, empty result object.
 */
using zalledor.Services.Interfaces;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;

namespace zalledor.Services;

public class EmptySearchService : ISearchService
{
    public Task<DeepSearchDataJs> DeepSearch(string query, User searchUser, bool includeArchived, int limit)
    {
        return Task.FromResult(new DeepSearchDataJs());
    }

    public bool EnabledForUser(User currentUser)
    {
        return false;
    }
}
