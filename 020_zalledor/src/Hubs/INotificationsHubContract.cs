/*
 * Declares two calls that each take a group name and complete asynchronously, one joining the
 * group and one leaving it.
 */
using System.Threading.Tasks;

namespace zalledor.Hubs
{
    public interface INotificationsHubContract
    {
        Task AddToGroup(string groupName);
        Task RemoveFromGroup(string groupName);
    }
}
