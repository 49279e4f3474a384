/*
 * Decides FilesystemReadRequirement for a Filesystem resource by asking that filesystem whether
 * the request's current user, or anyone holding its link, may view its content in the current
 * database session. It only succeeds the requirement or leaves it unmet, never failing it, so
 * another handler can still succeed it.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace zalledor.Security;

/// <summary>
/// Succeeds the read requirement when the current user can view the filesystem's content.
/// </summary>
internal class FilesystemReadHandler(IHttpContextAccessor httpContextAccessor, DbSessionManager dbSessionManager)
	: AuthorizationHandler<FilesystemReadRequirement, Filesystem>
{
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;
    private readonly DbSessionManager _DbSessionManager = dbSessionManager;

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemReadRequirement requirement, Filesystem filesystem)
    {
        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        if (filesystem.CanUserOrAnyoneWithLinkViewContent(user, null, _DbSessionManager.Current()))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
