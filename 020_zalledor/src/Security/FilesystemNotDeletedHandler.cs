/*
 * Succeeds only while DeletedOn is null and never looks at the user. A deleted filesystem simply
 * leaves the requirement unmet, and that alone fails the policy.
 */
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

/// <summary>
/// Fails for a deleted filesystem regardless of user.
/// </summary>
internal class FilesystemNotDeletedHandler : AuthorizationHandler<FilesystemNotDeletedRequirement, Filesystem>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemNotDeletedRequirement requirement, Filesystem filesystem)
    {
        if (filesystem.DeletedOn == null)
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
