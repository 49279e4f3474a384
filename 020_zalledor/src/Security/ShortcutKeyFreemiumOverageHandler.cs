/*
 * Checks whether a free organization is within its plan limits now, using current counts of
 * prototypes, designs, published templates and managed libraries. Offline key types, organizations
 * with an empty Id, sub-instances, whitelisted organizations, SysProto keys and active subscribers
 * pass before any counting. When the organization cannot be found the requirement stays unmet.
 * Unlike ShortcutKeyFreemiumFutureOverageHandler, nothing is added for the key's own file.
 */
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using NHibernate;
using System;
using System.Threading.Tasks;

namespace zalledor.Security;

internal class ShortcutKeyFreemiumOverageHandler : AuthorizationHandler<ShortcutKeyFreemiumOverageRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IPortalService _PortalService;
    private readonly FreemiumWhitelistService _FreemiumWhitelistService;

    public ShortcutKeyFreemiumOverageHandler(DbSessionManager dbSessionManager, IPortalService portalService, FreemiumWhitelistService freemiumWhitelistService)
    {
        _DbSessionManager = dbSessionManager;
        _PortalService = portalService;
        _FreemiumWhitelistService = freemiumWhitelistService;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, ShortcutKeyFreemiumOverageRequirement requirement, ShortcutKey shortcutKey)
    {
        if (context.HasMet(requirement))
        {
            return;
        }

        if (!shortcutKey.Type.Online())
        {
            context.Succeed(requirement);
            return;
        }

        var session = _DbSessionManager.Current();
        var organization = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);
        if (organization == null)
        {
            return; 
        }

        if (organization.Id == Guid.Empty) 
        {
            context.Succeed(requirement);
            return;
        }
        
        if (organization.IsSubInstance)
        {
            context.Succeed(requirement); 
            return;
        }

        if (_FreemiumWhitelistService.IsWhitelisted(organization.Id))
        {
            context.Succeed(requirement);
            return;
        }

        // SysProto keys pass ahead of the subscription call, so they never reach the portal or the
        // counts.
        if (shortcutKey.Type == FileType.SysProto)
        {
            context.Succeed(requirement);
            return;
        }

        var isActiveSubscriber = await _PortalService.IsSubscribedAsync(organization);
        if (isActiveSubscriber)
        {
            context.Succeed(requirement);
            return;
        }

        int projects = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Prototype);
        int designs = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Design);
        int publishedProjects = FilesystemNode.GetNumberOfPublishedTemplatesForSubInstance(organization, session);
        int managedLibraries = FilesystemNode.GetNumberOfLibrariesForSubInstance(organization, session, true);

        // All four limits are inclusive and must hold together. Example: 10 projects, 3 designs, 1
        // published template and 2 managed libraries fail only on libraries, yet the requirement
        // stays unmet.
        if (projects <= 10 && designs <= 3 && publishedProjects <= 1 && managedLibraries <= 1)
        {
            context.Succeed(requirement);
        }
    }
}
