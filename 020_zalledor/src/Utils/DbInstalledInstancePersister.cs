/*
 * Stores Atlassian Connect installation records (client key, OAuth client id, shared secret and
 * base URL) through the JiraUser model, using the session that DbSessionManager.Current picks.
 * Lookups run synchronously and are wrapped in completed tasks, while saves and deletes return
 * JiraUser's own tasks.
 */
using Quaratia.Atlassian.Connect;
using Quaratia.Atlassian.Connect.Models;
using ValdeRo.Model.NH;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public class DbInstalledInstancePersister : IInstalledInstancePersister
    {
        private readonly DbSessionManager _DbSessionManager;


        public DbInstalledInstancePersister(DbSessionManager dbSessionManager)
        {
            _DbSessionManager = dbSessionManager;
        }

        public Task<IInstalledInstance> GetFromClientKey(string clientKey)
        {
            // Current may return the read session for endpoints that allow read-only mode, so this
            // lookup can run against the read database.
            var session = _DbSessionManager.Current();
            JiraUser jiraUser = JiraUser.GetFromClientKey(clientKey, session);
            IInstalledInstance instance = new InstalledInstance
                                          {
                                              ClientKey = jiraUser.ClientKey,
                                              OauthClientId = jiraUser.OauthClientId,
                                              SharedSecret = jiraUser.SharedSecret,
                                              BaseUrl = jiraUser.BaseUrl,
                                          };
            return Task.FromResult(instance);
        }

        public Task SaveAsync(IInstalledInstance instanceData)
        {
            // Writes also go through Current rather than CurrentWrite, so they use whichever
            // session Current selects for the request.
            var session = _DbSessionManager.Current();
            var task = JiraUser.SaveAsync(instanceData.ClientKey,
                                          instanceData.OauthClientId,
                                          instanceData.SharedSecret,
                                          instanceData.BaseUrl,
                                          session);
            return task;
        }

        public Task DeleteAsync(IInstalledInstance instanceData)
        {
            var session = _DbSessionManager.Current();
            var task = JiraUser.DeleteAsync(instanceData.ClientKey, session);
            return task;
        }
    }
}
