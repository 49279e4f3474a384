using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using System.Linq;
using System.Security.Claims;

namespace zalledor.Hubs;

/// <summary>
/// A helper class for the notifications hub and others to help authorize the user based on resource name and type.
/// </summary>
public class HubResourceAuthorization
{
    /// <summary>
    /// Decides whether a user may join a resource's notification group; every failure returns false
    /// instead of throwing.
    /// </summary>
    private readonly DbSessionManager _DbSessionManager;
    private readonly IAuthorizationService _AuthorizationService;
    private readonly IHostApplicationLifetime _HostApplicationLifetime;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public HubResourceAuthorization(
        DbSessionManager dbSessionManager,
        IAuthorizationService authorizationService,
        IHostApplicationLifetime hostApplicationLifetime,
        IHttpContextAccessor httpContextAccessor)
    {
        _DbSessionManager = dbSessionManager;
        _AuthorizationService = authorizationService;
        _HostApplicationLifetime = hostApplicationLifetime;
        _HttpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Check if the current user is allowed to view the resource. Used for checking permission to join SignalR groups.
    /// </summary>
    /// <param name="user"></param>
    /// <param name="resourceId"></param>
    /// <param name="resourceType"></param>
    /// <returns></returns>
    public async Task<bool> CanViewResourceAsync(ClaimsPrincipal user, string resourceId, string resourceType)
    {
        // Stops before any DB access once the host is shutting down.
        if (_HostApplicationLifetime.ApplicationStopping.IsCancellationRequested)
        {
            // Shutting down - don't access any stuff that would cause a crash
            return false;
        }

        if (user.Identity == null)
        {
            return false;
        }

        var userIdClaim = user.FindFirst(ClaimTypes.NameIdentifier)?.Value;

        // Only authenticated users with a GUID name-identifier claim go on to the database lookup.
        if (!user.Identity.IsAuthenticated || !Guid.TryParse(userIdClaim, out var userId))
        {
            return false;
        }

        var session = _DbSessionManager.CurrentRead();
        var dbUser = User.GetUserByGuid(userId, session);

        if (dbUser is null)
        {
            // Not supposed to happen
            return false;
        }

        var httpContext = _HttpContextAccessor.HttpContext;

        if (httpContext is null)
        {
            return false;
        }

        // Setup our current user context so that we can simply check UserContext.UserIsAdmin in the code
        using var _ = httpContext.UseCurrentUserContext(dbUser);

        // Compared exactly here, unlike the other types, which ignore case.
        if (resourceType == "shortcut-comments")
        {
            // If the resource is a shortcut, we need to check if the user is allowed to view the shortcut
            if (ShortcutParameter.TryParse(resourceId, out var shortcutParameter))
            {
                var canAccessShortcutForComments = await CanViewShortcutForCommentsAsync(user, shortcutParameter);
                return canAccessShortcutForComments;
            }

            return false;
        }

        if (resourceType.Equals("shortcut", StringComparison.OrdinalIgnoreCase))
        {
            var authorized = await AuthorizeShortcut(user, session, resourceId);
            return authorized;
        }

        // Check if the user can see the resource
        var filesystem = default(Filesystem);
        var organization = default(SubInstance);

        if (resourceType.Equals("workspace", StringComparison.OrdinalIgnoreCase))
        {
            // Guid.Parse throws on an id that is not a GUID, so a bad id fails the call instead of
            // returning false.
            filesystem = Filesystem.GetFilesystemByGuid(Guid.Parse(resourceId), session);
        }
        else if (resourceType.Equals("folder", StringComparison.OrdinalIgnoreCase))
        {
            var filesystemNode = FilesystemNode.GetNodeById(Guid.Parse(resourceId), session);

            if (filesystemNode is not null)
            {
                filesystem = filesystemNode.Filesystem;
            }
        }
        else if (resourceType.Equals("organization", StringComparison.OrdinalIgnoreCase))
        {
            organization = SubInstance.GetSubInstanceByGuid(Guid.Parse(resourceId), session);
        }

        if (filesystem is not null)
        {
            if (filesystem.User == dbUser)
            {
                // If the filesystem is owned by the user, they can see it
                return true;
            }

            // Admin and company-wide rules apply only to non-default filesystems; default ones
            // rely on owner or an accepted share.
            if (!filesystem.IsDefault())
            {
                var userType = dbUser.GetType(filesystem.SubInstanceId);
                if (User.IsAdminType(userType))
                {
                    return true;
                }

                // It's a company-wide shared filesystem, so the user can see it if they are a normal user
                if (filesystem.DefaultMappingType != FilesystemDefaultMappingType.None && userType == User.UserType.Regular)
                {
                    return true;
                }
            }

            // A share mapping counts only once it is accepted; pending or declined shares are
            // refused.
            var mapping = SharedFilesystemMapping.GetFromUserAndFilesystem(dbUser, filesystem, session);

            if (mapping is not null)
            {
                if (mapping.Accepted == true)
                {
                    // If the user has a mapping to the filesystem and has accepted it, they can see it
                    return true;
                }
            }
        }
        else if(organization is not null)
        {
            var userToSubInstance = dbUser.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);

            if (userToSubInstance is not null)
            {
                return true;
            }
        }

        return false;
    }

    private async Task<bool> AuthorizeShortcut(ClaimsPrincipal user, ISession session, string resourceId)
    {
        if (!ShortcutParameter.TryParse(resourceId, out var shortcut))
        {
            // If the resource is a shortcut, we need to check if the user is allowed to view the shortcut
            return false;
        }

        var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);

        if (shortcutKey is null)
        {
            // The shortcut doesn't exist
            return false;
        }

        var result = await _AuthorizationService.AuthorizeAsync(user, shortcutKey, "ShortcutKey.Read");
        return result.Succeeded;
    }

    /// <summary>
    /// Check if the current user is allowed to view the shortcut for comments. This is different because
    /// some shortcuts are not publicly visible, but comments can still be viewed if the user knows the shortcut.
    /// </summary>
    /// <param name="user"></param>
    /// <param name="shortcut"></param>
    /// <returns></returns>
    private async Task<bool> CanViewShortcutForCommentsAsync(ClaimsPrincipal user, ShortcutParameter shortcut)
    {
        // If the resource is a shortcut, we need to check if the user is allowed to view the shortcut
        var session = _DbSessionManager.CurrentRead();
        var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);

        if (shortcutKey is null)
        {
            // The shortcut doesn't exist
            return false;
        }

        // Public shortcuts allow comment viewing to anyone signed in; user-only ones need the read
        // policy.
        if (!shortcutKey.IsUserOnly)
        {
            // If the shortcut is public, we can always allow them to view comments
            return true;
        }

        var result = await _AuthorizationService.AuthorizeAsync(user, shortcutKey, "ShortcutKey.Read");
        return result.Succeeded;
    }
}
