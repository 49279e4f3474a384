namespace zalledor.Hubs;

/// <summary>
/// Builds and parses group names of the form "type:id", always lowercased so joins and sends agree.
/// </summary>
internal class NotificationHubGroup
{
    /// <summary>
    /// Try to parse the SignalR Group name, which will be originally sent as a resource type and an ID like so: <br/>
    /// <c>organization:1BE6B51C-814B-42E7-A402-462C9A97CA12</c> <br/>
    /// <br/>
    /// 
    /// The backend part of this code checks if the user is allowed to view the resource, and if so, adds them to the group. <br/>
    /// A group will then start receiving notifications for the resource, which is used in various parts of the application.
    /// </summary>
    /// <param name="groupName"></param>
    /// <param name="resource"></param>
    /// <returns></returns>
    internal static bool TryParseResourceFromGroupName(string groupName, out (string resourceId, string resourceType) resource)
    {
        resource = default;

        if (string.IsNullOrWhiteSpace(groupName))
        {
            return false;
        }

        // Exactly one colon is required; "a:b:c" and names with no colon are rejected.
        var split = groupName.Split(':');
        
        if (split.Length != 2)
        {
            return false;
        }

        // The tuple holds the id first, although the name puts the type first.
        resource = (split[1], split[0]);
        return true;
    }

    internal static string Organization(Guid organizationId)
    {
        return $"organization:{organizationId}".ToLowerInvariant();
    }

    internal static string Workspace(Guid filesystemId)
    {
        return $"workspace:{filesystemId}".ToLowerInvariant();
    }

    internal static string ShortcutKey(string shortcut)
    {
        return $"shortcut:{shortcut}".ToLowerInvariant();
    }

    internal static string ShortcutKeyComments(string shortcut)
    {
        return $"shortcut-comments:{shortcut}".ToLowerInvariant();
    }
}
