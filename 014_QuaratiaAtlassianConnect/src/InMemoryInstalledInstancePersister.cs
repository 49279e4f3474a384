using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quaratia.Atlassian.Connect.Models;

namespace Quaratia.Atlassian.Connect
{
    /// <summary>
    /// Keeps installed sites in a plain list for the lifetime of the object. Nothing survives a
    /// restart, and the list has no locking.
    /// </summary>
    public class InMemoryInstalledInstancePersister : IInstalledInstancePersister
    {
        private readonly IList<IInstalledInstance> _instances;

        public InMemoryInstalledInstancePersister()
        {
            _instances = new List<IInstalledInstance>();
        }

        public Task SaveAsync(IInstalledInstance instance)
        {
            // Saving does not replace an existing entry, so reinstalling with the same client key
            // adds a duplicate entry.
            _instances.Add(instance);
            return Task.CompletedTask;
        }

        public Task<IInstalledInstance> GetFromClientKey(string clientKey)
        {
            // Lookup returns the first match or null. After duplicates, that is always the oldest
            // entry.
            return Task.FromResult(_instances.FirstOrDefault(i => i.ClientKey == clientKey));
        }

        public async Task DeleteAsync(IInstalledInstance instanceData)
        {
            // Only the first match is removed, so when duplicates exist an earlier entry can
            // remain after an uninstall.
            var installedInstance = await GetFromClientKey(instanceData.ClientKey);
            if (installedInstance != null)
            {
                _instances.Remove(installedInstance);
            }
        }
    }
}
