/*
 * Declares a per-user deep search, optionally including archived items with a default limit of 25,
 * and a per-user enabled check.
 */
using zalledor.Services.Interfaces;
using ValdeRo.Model.NH;
using System.Threading.Tasks;

namespace zalledor.Services.Interfaces
{
    public interface ISearchService
    {
        Task<ValdeRo.Shared.Models.DeepSearchDataJs> DeepSearch(string query, User searchUser, bool includeArchived, int limit = 25);
        bool EnabledForUser(User currentUser);
    }
}
