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
            // Saving replaces any existing entry with the same client key, so a reinstall keeps
            // only the latest entry.
            foreach (var existing in _instances.Where(i => i.ClientKey == instance.ClientKey).ToList())
            {
                _instances.Remove(existing);
            }
            _instances.Add(instance);
            return Task.CompletedTask;
        }

        public Task<IInstalledInstance> GetFromClientKey(string clientKey)
        {
            // Lookup returns the one entry for the client key, or null.
            return Task.FromResult(_instances.FirstOrDefault(i => i.ClientKey == clientKey));
        }

        public async Task DeleteAsync(IInstalledInstance instanceData)
        {
            // Saving keeps one entry per client key, so removing it leaves none behind.
            var installedInstance = await GetFromClientKey(instanceData.ClientKey);
            if (installedInstance != null)
            {
                _instances.Remove(installedInstance);
            }
        }
    }
}
