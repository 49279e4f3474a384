/*
 * Requires an Author cloud role for online files, while letting offline types, default filesystems
 * and SysProto keys pass without any user check. A key whose filesystem cannot be found stays
 * unmet, although offline keys pass before that lookup. The role is read for the key's
 * SubInstanceId.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class
    ShortcutKeySubInstanceAuthorRoleHandler : AuthorizationHandler<ShortcutKeySubInstanceAuthorRoleRequirement,
        ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public ShortcutKeySubInstanceAuthorRoleHandler(DbSessionManager dbSessionManager,
        IHttpContextAccessor httpContextAccessor)
    {
        _DbSessionManager = dbSessionManager;
        _HttpContextAccessor = httpContextAccessor;
    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeySubInstanceAuthorRoleRequirement requirement, ShortcutKey shortcutKey)
    {
        if (context.HasMet(requirement))
        {
            return Task.CompletedTask;
        }

        // Offline types succeed here before the database is touched.
        if (!shortcutKey.Type.Online())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        var filesystem = Filesystem.GetByShortcut(shortcutKey, session);
        if (filesystem == null)
        {
            return Task.CompletedTask;
        }

        // Default filesystems and SysProto keys pass even for anonymous requests, because both
        // checks come before the user lookup.
        if (filesystem.IsDefault())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        if (shortcutKey.Type == FileType.SysProto)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        if (user == null)
        {
            return Task.CompletedTask;
        }

        var role = user.GetCloudRole(shortcutKey.SubInstanceId);

        // Any role other than Author leaves the requirement unmet.
        if (role == User.UserCloudRole.Author)
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
