/*
 * Decides whether the current user may use a filesystem tied to a subinstance. Filesystems with an
 * empty subinstance id pass. Whitelisted subinstances also pass. Subinstances that are flagged
 * IsSubInstance or are subscribed require the user's cloud seat to be Author, and all others pass.
 * The user comes from the current HTTP context and the subinstance from the current database
 * session. The handler never calls Fail, so a check that doesn't pass just leaves the requirement
 * unmet for the authorization service to report.
 */
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;

namespace zalledor.Security;

internal class FilesystemAuthorSeatAssignedHandler(IPortalService portalService, 
        IHttpContextAccessor httpContextAccessor, DbSessionManager dbSessionManager, 
        FreemiumWhitelistService freemiumWhitelistService) 
	: AuthorizationHandler<FilesystemAuthorSeatAssignedRequirement, Filesystem>
{
    private readonly IPortalService _PortalService = portalService;
    private readonly IHttpContextAccessor _HttpContextAccessor = httpContextAccessor;
    private readonly DbSessionManager _DbSessionManager = dbSessionManager;
    private readonly FreemiumWhitelistService _FreemiumWhitelistService = freemiumWhitelistService;

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemAuthorSeatAssignedRequirement requirement, Filesystem filesystem)
    {
        // Another handler may already have granted this requirement, so the lookups below are
        // skipped.
        if (context.HasMet(requirement))
            return;

        var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();
        // Without a resolved user the requirement stays unmet rather than failing outright.
        if (user is null)
            return;

        var subInstanceGuid = filesystem.SubInstanceId;
        // A filesystem with no subinstance has no seat to check, so it is granted at once.
        if (subInstanceGuid == Guid.Empty)
        {
            context.Succeed(requirement);
            return;
        }

        var session = _DbSessionManager.Current();
            
        // Get current subinstance
        var subInstance = SubInstance.GetSubInstanceByGuid(subInstanceGuid, session, false);
        // An unknown subinstance guid leaves the requirement unmet.
        if (subInstance is null)
            return;

        // Is this subinstance whitelisted
        if (_FreemiumWhitelistService.IsWhitelisted(subInstance.Id))
        {
            context.Succeed(requirement);
            return;
        }

        // The || short-circuits, so the portal service is only asked when IsSubInstance is false.
        var isSubscribed = subInstance.IsSubInstance || await _PortalService.IsSubscribedAsync(subInstance);

        if (isSubscribed)
        {
            var seat = user.GetCloudSeat(subInstance);
            if (seat == User.CloudSeat.Author)
            {
                context.Succeed(requirement);
            }
        }
        else
        {
            // For freemium users without an author seat assigned, we want to allow opening the
            // filesystem if they are only viewing it.
            // So, succeed the requirement contextually just for this request.
            context.Succeed(requirement);
        }
    }
}
