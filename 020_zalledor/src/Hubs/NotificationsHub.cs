using zalledor.Utils;
using ValdeRo.Config;
using Microsoft.AspNetCore.SignalR;

namespace zalledor.Hubs;

/// <summary>
/// Membership checks only read, so the hub stays open in read-only mode.
/// </summary>
[AllowReadOnlyMode]
public class NotificationsHub : BaseHub<INotificationsClient>, INotificationsHubContract
{
    public const string HUB_URL = "/hubs/notifications";

    private readonly HubResourceAuthorization _HubResourceAuthorization;

    public NotificationsHub(HubResourceAuthorization hubResourceAuthorization)
    {
        _HubResourceAuthorization = hubResourceAuthorization;
    }

    /// <summary>
    /// To receive notifications you must join groups via this method. The groups are defined as a concatenation of its resource type
    /// and id with a colon in between them. Here's some examples:
    /// <br/>
    /// <c>organization:1BE6B51C-814B-42E7-A402-462C9A97CA12</c> <br/>
    /// <c>workspace:B46B6A4E-5B2A-42CB-A363-AD0DB244F2F9</c> <br/>
    /// <br/>
    /// 
    /// The backend part of this code checks if the user is allowed to view the resource, and if so, adds them to the group. <br/>
    /// A group will then start receiving notifications for the resource, which is used in various parts of the application.
    /// </summary>
    /// <param name="groupName"></param>
    /// <returns></returns>
    public async Task AddToGroup(string groupName)
    {
        // Unknown names or failed checks return silently; the caller gets no error and simply
        // receives nothing.
        if (Context.User == null)
        {
            return;
        }

        if (!NotificationHubGroup.TryParseResourceFromGroupName(groupName, out var resource))
        {
            return;
        }

        var canView = await _HubResourceAuthorization.CanViewResourceAsync(Context.User, resource.resourceId, resource.resourceType);

        if (canView)
        {
            // Lowercased so the group matches names built by NotificationHubGroup, whatever the
            // client's casing.
            await Groups.AddToGroupAsync(Context.ConnectionId, groupName.ToLowerInvariant());
        }
    }

    public async Task RemoveFromGroup(string groupName)
    {
        // No permission check, since leaving a group exposes nothing.
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, groupName.ToLowerInvariant());
    }
}
