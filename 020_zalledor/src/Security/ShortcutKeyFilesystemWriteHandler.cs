/*
 * Grants write access to the current user for the filesystem behind a ShortcutKey and hands the
 * permission rule itself to FilesystemAuthorizationUtils.HasWritePermission. A missing HTTP
 * context, user or filesystem each ends the check without success. A failed check never calls
 * Fail, so another write handler may still succeed.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class ShortcutKeyFilesystemWriteHandler : AuthorizationHandler<ShortcutKeyWriteRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public ShortcutKeyFilesystemWriteHandler(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor)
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

        // Without a request there is no user, so the handler abstains here instead of
        // dereferencing HttpContext below.
        if (_HttpContextAccessor.HttpContext == null)
        {
            return Task.CompletedTask;
        }

        var user = _HttpContextAccessor.HttpContext.GetCurrentUser();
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

        // The key's Type is not checked by this handler, so offline and online keys are treated
        // alike.
        if (FilesystemAuthorizationUtils.HasWritePermission(user, filesystem, session))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
