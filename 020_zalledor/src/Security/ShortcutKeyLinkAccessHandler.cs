/*
 * Grants read access through a shared link. An online key whose LinkAccess is CanView or CanEdit
 * succeeds if its filesystem exists and is not a default one. No user is looked up, so the grant
 * depends only on the key's link setting and its filesystem.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using NHibernate;

namespace zalledor.Security;

internal class ShortcutKeyLinkAccessHandler : AuthorizationHandler<ShortcutKeyReadRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;

    public ShortcutKeyLinkAccessHandler(DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeyReadRequirement requirement, ShortcutKey shortcutKey)
    {
        if (context.HasMet(requirement))
        {
            return Task.CompletedTask;
        }

        if (!shortcutKey.Type.Online())
        {
            return Task.CompletedTask;
        }

        // NoAccess is rejected before the database lookup so such keys cost no query.
        if (shortcutKey.LinkAccess == ShortcutLinkAccess.NoAccess)
        {
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        var fileVersion = Filesystem.GetByShortcut(shortcutKey, session);
        if (fileVersion == null)
        {
            return Task.CompletedTask;
        }

        // Default filesystems never get link-based access, whatever LinkAccess says.
        if (fileVersion.IsDefault())
        {
            return Task.CompletedTask;
        }

        // Any LinkAccess value other than CanView or CanEdit falls through without success.
        switch (shortcutKey.LinkAccess)
        {
            case ShortcutLinkAccess.CanView:
            case ShortcutLinkAccess.CanEdit:
                context.Succeed(requirement);
                return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
}
