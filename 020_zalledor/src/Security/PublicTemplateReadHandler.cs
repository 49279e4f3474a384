/*
 * Grants read access to a ShortcutKey when its file is one of the public templates or public
 * libraries at the location set in CloudConfig. It never calls Fail, so a miss leaves the decision
 * to any other handler for ShortcutKeyReadRequirement.
 */
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;
using NHibernate;

namespace zalledor.Security;

internal class PublicTemplateReadHandler : AuthorizationHandler<ShortcutKeyReadRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IOptionsMonitor<CloudConfig> _CloudConfig;

    public PublicTemplateReadHandler(
        DbSessionManager dbSessionManager,
        IOptionsMonitor<CloudConfig> cloudConfig)
    {
        _DbSessionManager = dbSessionManager;
        _CloudConfig = cloudConfig;
    }

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        ShortcutKeyReadRequirement requirement, ShortcutKey shortcutKey)
    {
        if (context.HasMet(requirement))
        {
            return Task.CompletedTask;
        }

        // Keys whose Type is not Online are left to other handlers, and no database lookup is made
        // for them.
        if (!shortcutKey.Type.Online())
        {
            return Task.CompletedTask;
        }

        // CurrentValue is read on each call, so a reloaded PublicTemplatesLocation applies to the
        // next check without rebuilding the handler.
        var location = _CloudConfig.CurrentValue.PublicTemplatesLocation;
        var session = _DbSessionManager.Current();
        // The library check runs only when the template check is false, because the two are joined
        // with a short-circuit OR.
        var isPublicTemplate = Template.IsQuaratiaPublicTemplate(shortcutKey, location, session) ||
                               Template.IsQuaratiaPublicLibrary(shortcutKey, location.Libraries, session);
        if (isPublicTemplate)
        {
            context.Succeed(requirement);
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }
}
