/*
 * Grants write access to a user who is an admin of the sub-instance that owns the filesystem
 * behind a ShortcutKey. The key's type is not checked. Default filesystems are refused here and
 * left to other write handlers.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class ShortcutKeySubInstanceAdminWriteHandler : AuthorizationHandler<ShortcutKeyWriteRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public ShortcutKeySubInstanceAdminWriteHandler(DbSessionManager dbSessionManager,
        IHttpContextAccessor httpContextAccessor)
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

        // A missing HttpContext yields a null user here, and the handler abstains.
        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        if (user == null)
        {
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        var filesystem = Filesystem.GetByShortcut(shortcutKey, session);
        if (filesystem == null)
        {
            return Task.CompletedTask;
        }

        if (filesystem.IsDefault())
        {
            return Task.CompletedTask;
        }

        // The admin check uses the filesystem's SubInstanceId, not the key's, so the sub-instance
        // that owns the file decides.
        if (user.IsSubInstanceAdmin(filesystem.SubInstanceId))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
}
