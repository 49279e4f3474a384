using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace zalledor.Security;

/// <summary>
/// Met when the current user has the Author cloud role in the filesystem's organization. A
/// filesystem with no organization passes, as in the seat-assigned handler.
/// </summary>
internal class FilesystemAuthorRoleHandler(IHttpContextAccessor httpContextAccessor)
    : AuthorizationHandler<FilesystemAuthorRoleRequirement, Filesystem>
{
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemAuthorRoleRequirement requirement, Filesystem filesystem)
    {
        if (context.HasMet(requirement))
            return Task.CompletedTask;

        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        if (user is null)
            return Task.CompletedTask;

        if (filesystem.SubInstanceId == Guid.Empty || filesystem.IsDefault())
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        if (user.GetCloudRole(filesystem.SubInstanceId) == User.UserCloudRole.Author)
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
