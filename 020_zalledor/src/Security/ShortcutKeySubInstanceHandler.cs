/*
 * Grants read access by the user's type in the sub-instance that owns the file. Admin types can
 * read any non-default filesystem, and Collaborators can read it only when its DefaultMappingType
 * is not None. A missing user or filesystem, or a default filesystem, ends the check without
 * success. The user type is read for the filesystem's SubInstanceId, not the key's.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class ShortcutKeySubInstanceHandler : AuthorizationHandler<ShortcutKeyReadRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public ShortcutKeySubInstanceHandler(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor)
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

        // Default filesystems are refused before the user type is even read, so admins get no
        // access to them through this handler.
        if (filesystem.IsDefault())
        {
            return Task.CompletedTask;
        }

        //check if user is the sys admin
        var userType = user.GetType(filesystem.SubInstanceId);
        if (User.IsAdminType(userType))
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        //if the user is not the sys admin, check if the public file is for the org
        //for sys or org file type

        if (filesystem.DefaultMappingType == FilesystemDefaultMappingType.None)
        {
            return Task.CompletedTask;
        }

        // Reached only for files whose DefaultMappingType is not None. A user type that is neither
        // an admin type nor Collaborator gets no access here.
        if (userType == User.UserType.Collaborator)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
}
