/*
 * Decides whether a free organization may add the file under this key without going over its plan
 * limits. It counts existing Prototype and Design files and adds one for the key's own type.
 * Offline types, organizations with an empty Id, sub-instances, whitelisted organizations and
 * active subscribers pass without counting. An organization that cannot be found leaves the
 * requirement unmet. The awaited subscription call runs only after the cheaper local checks have
 * not decided.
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

internal class ShortcutKeyFreemiumFutureOverageHandler : AuthorizationHandler<ShortcutKeyFreemiumFutureOverageRequirement, ShortcutKey>
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IPortalService _PortalService;
    private readonly FreemiumWhitelistService _FreemiumWhitelistService;

    public ShortcutKeyFreemiumFutureOverageHandler(DbSessionManager dbSessionManager, IPortalService portalService, FreemiumWhitelistService freemiumWhitelistService)
    {
        _DbSessionManager = dbSessionManager;
        _PortalService = portalService;
        _FreemiumWhitelistService = freemiumWhitelistService;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, ShortcutKeyFreemiumFutureOverageRequirement requirement, ShortcutKey shortcutKey)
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

        // An organization whose Id is the empty Guid passes without any limit check.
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

        var isActiveSubscriber = await _PortalService.IsSubscribedAsync(organization);
        if (isActiveSubscriber)
        {
            context.Succeed(requirement);
            return;
        }

        int projects = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Prototype);
        int designs = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Design);
        // The key's own file counts as one more of its type, and other types add nothing. Example:
        // 10 existing prototypes plus a Prototype key gives 11 and fails below, while a Design key
        // leaves projects at 10.
        switch (shortcutKey.Type)
        {
            case FileType.Design:
                designs++;
                break;
            case FileType.Prototype:
                projects++;
                break;
        }

        // Both limits are inclusive and must hold together: at most 10 prototypes and 3 designs
        // once the pending file is counted.
        if(projects <= 10 && designs <= 3){
            context.Succeed(requirement);
        }
    }
}
