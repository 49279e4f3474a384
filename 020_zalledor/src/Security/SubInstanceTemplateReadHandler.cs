/*
 * Grants read access to a published template for any signed-in user who has joined the
 * organization named by the key's SubInstanceId. The checks run in order, and each of these stops
 * without success: no HTTP context or user, an offline key type, or an unpublished template.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;

namespace zalledor.Security;

internal class SubInstanceTemplateReadHandler : AuthorizationHandler<ShortcutKeyReadRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IHttpContextAccessor _HttpContextAccessor;

    public SubInstanceTemplateReadHandler(
        DbSessionManager dbSessionManager,
        IHttpContextAccessor httpContextAccessor)
    {
        _DbSessionManager = dbSessionManager;
        _HttpContextAccessor = httpContextAccessor;
    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeyReadRequirement requirement, ShortcutKey shortcutKey)
    {
        //user must be in the organization for the subinstance
        if (context.HasMet(requirement))
        {
            return Task.CompletedTask;
        }

        if (_HttpContextAccessor.HttpContext == null)
        {
            return Task.CompletedTask;
        }

        var user = _HttpContextAccessor.HttpContext.GetCurrentUser();
        if (user == null)
        {
            return Task.CompletedTask;
        }

        // The user is resolved before the Online check, so offline keys still cost a user lookup.
        if (!shortcutKey.Type.Online())
        {
            return Task.CompletedTask;
        }

        var session = _DbSessionManager.Current();
        // Publication is checked before the organization is loaded, so unpublished keys skip that
        // lookup.
        var isPublished = Template.IsPublished(shortcutKey, session);
        if (!isPublished)
        {
            return Task.CompletedTask;
        }

        var organization = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);
        // Only joining matters here, and the user's role in the organization is not consulted.
        if (user.HasJoinedOrganization(organization))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
