/*
 * Grants write access through a link set to CanEdit, but only to a signed-in user whose cloud role
 * in the key's organization is Author. The key type and LinkAccess are checked first, then the
 * filesystem lookup, then the user and organization. Any failed step returns without success, so
 * another write handler may still grant access.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class ShortcutKeyLinkAccessWriteHandler : AuthorizationHandler<ShortcutKeyWriteRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public ShortcutKeyLinkAccessWriteHandler(IHttpContextAccessor httpContextAccessor,
        DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
        _HttpContextAccessor = httpContextAccessor;
    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeyWriteRequirement requirement, ShortcutKey shortcutKey)
    {
        if (context.HasMet(requirement))
        {
            return Task.CompletedTask;
        }

        if (!shortcutKey.Type.Online())
        {
            return Task.CompletedTask;
        }

        // Only CanEdit can lead to write access, so a CanView link never passes this handler.
        if (shortcutKey.LinkAccess != ShortcutLinkAccess.CanEdit)
        {
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        var fileVersion = Filesystem.GetByShortcut(shortcutKey, session);

        if (fileVersion == null)
        {
            return Task.CompletedTask;
        }

        // Default filesystems are excluded from link editing even when the link says CanEdit.
        if (fileVersion.IsDefault())
        {
            return Task.CompletedTask;
        }

        // The null-conditional operator makes a missing HttpContext count the same as no signed-in
        // user.
        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        if (user == null)
        {
            return Task.CompletedTask;
        }

        var organization = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);
        if (organization == null)
        {
            return Task.CompletedTask;
        }

        // Any role other than Author leaves the requirement unmet, even with a CanEdit link.
        var cloudRole = user.GetCloudRole(organization);
        if (cloudRole == User.UserCloudRole.Author)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
}
