/*
 * Grants FilesystemWriteRequirement when FilesystemAuthorizationUtils.HasWritePermission approves
 * the current user, using the current database session. The handler is synchronous, so each path
 * returns a completed task, and denial just leaves the requirement unmet.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace zalledor.Security;

internal class FilesystemWriteHandler(IHttpContextAccessor httpContextAccessor, DbSessionManager dbSessionManager) 
	: AuthorizationHandler<FilesystemWriteRequirement, Filesystem>
{
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;
    private readonly DbSessionManager _DbSessionManager = dbSessionManager;

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemWriteRequirement requirement, Filesystem filesystem)
    {
        if (context.HasMet(requirement))
            return Task.CompletedTask;

        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        // No resolved user leaves the requirement unmet.
        if (user is null)
            return Task.CompletedTask;
            
        var session = _DbSessionManager.Current();
        if (FilesystemAuthorizationUtils.HasWritePermission(user, filesystem, session))
        {
            context.Succeed(requirement);
        }
            
        return Task.CompletedTask;
    }
}
