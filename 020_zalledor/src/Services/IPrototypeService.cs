/*
 * Declares retrieval of a shortcut's project pages and of a repository manifest at a revision. The
 * manifest call requires only the repository and revision; every other argument has a default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using NHibernate;

namespace zalledor.Services
{
    public interface IPrototypeService
    {
        Task<List<ProjectPage>> GetPages(ShortcutKey shortcut);
        Task<Manifest> GetManifest(Repository repo, int revision, ISession session = null, bool getUrl = false, int rprevision = -1, bool dropSession = false, int retryTimes = 5, int timeoutMs = 501);
    }
}
