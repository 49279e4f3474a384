using Quaratia.Atlassian.Connect.Models;
using System.Threading.Tasks;

namespace Quaratia.Atlassian.Connect
{
    /// <summary>
    /// Stores installed host sites; the program registers its own with AddPersister.
    /// </summary>
    public interface IInstalledInstancePersister
    {
        Task SaveAsync(IInstalledInstance instance);
        Task<IInstalledInstance> GetFromClientKey(string clientKey);
        Task DeleteAsync(IInstalledInstance instance);
    }
}
