using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace zalledor.Security;

/// <summary>
/// Grants read to the owner of the filesystem, and to the members of the organization whose
/// organization filesystem it is.
/// </summary>
internal class FilesystemReadHandler(IHttpContextAccessor httpContextAccessor)
    : AuthorizationHandler<FilesystemReadRequirement, Filesystem>
{
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemReadRequirement requirement, Filesystem filesystem)
    {
        if (context.HasMet(requirement))
            return Task.CompletedTask;

        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        if (user is null)
            return Task.CompletedTask;

        if (filesystem.IsOwner(user)
            || (filesystem.Type == FilesystemType.Organization && user.HasJoinedOrganization(filesystem.SubInstanceId)))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
