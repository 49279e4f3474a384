/*
 * Grants read access when the signed-in user owns the filesystem behind a ShortcutKey, is a
 * shared-asset member of it, or has accepted a SharedFilesystemMapping for it. Each check that
 * cannot go on (no HTTP context, no user, no filesystem) returns without success. That leaves the
 * result to any other read handler.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class ShortcutKeyFilesystemHandler : AuthorizationHandler<ShortcutKeyReadRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public ShortcutKeyFilesystemHandler(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor)
    {
        _DbSessionManager = dbSessionManager;
        _HttpContextAccessor = httpContextAccessor;
    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeyReadRequirement requirement, ShortcutKey shortcutKey)
    {
        if (context.HasMet(requirement))
        {
            return Task.CompletedTask;
        }

        // Outside a request there is no HttpContext, so no user can be resolved and the handler
        // abstains.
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

        // Owner or shared-asset membership is enough on its own, so the mapping lookup below is
        // skipped for these users.
        if (filesystem.IsOwner(user) || filesystem.IsSharedAssetMember(user))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        var sharedFilesystemMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(user, filesystem, session);
        if (sharedFilesystemMapping != null)
        {
            // Accepted is nullable and GetValueOrDefault turns null into false, so a share that
            // has not been accepted grants nothing.
            if (sharedFilesystemMapping.Accepted.GetValueOrDefault())
            {
                context.Succeed(requirement);
            }
        }

        return Task.CompletedTask;
    }
}
