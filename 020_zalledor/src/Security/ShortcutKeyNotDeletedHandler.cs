/*
 * Grants ShortcutKeyNotDeletedRequirement only when the shortcut key's DeletedOn is null.
 * Otherwise the requirement stays unmet, and AuthorizeShortcutKey maps that failure to its generic
 * fail response.
 */
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

internal class ShortcutKeyNotDeletedHandler() 
    : AuthorizationHandler<ShortcutKeyNotDeletedRequirement, ShortcutKey>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeyNotDeletedRequirement requirement, ShortcutKey shortcutKey)
    {
        if (shortcutKey.DeletedOn == null)
            context.Succeed(requirement);

        return Task.CompletedTask;
    }
}
