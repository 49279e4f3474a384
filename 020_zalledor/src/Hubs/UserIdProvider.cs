/*
 * Gives SignalR each connection's user id from the NameIdentifier claim, lowercased, or null when
 * there is no user or no such claim.
 */
using Microsoft.AspNetCore.SignalR;
using System.Security.Claims;

namespace zalledor.Hubs;
public class UserIdProvider : IUserIdProvider
{
    public string? GetUserId(HubConnectionContext connection)
    {
        return connection.User?.FindFirst(ClaimTypes.NameIdentifier)?.Value.ToLower();
    }
}
