/*
 * Holds two handlers that both target FreemiumOverageRequirement for a
 * MoveCloudPlusItemsOperation, so the requirement is met if either succeeds. The whitelist handler
 * grants it for whitelisted organizations. The overage handler grants it for an empty organization
 * id, for subscribed organizations, or when the existing counts plus the moved counts stay within
 * the free limits. Neither handler calls Fail, so exceeding the limits just leaves the requirement
 * unmet.
 */
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

internal class FreemiumOverageHandler(
    DbSessionManager dbSessionManager,
    IPortalService portalService
) : AuthorizationHandler<FreemiumOverageRequirement, MoveCloudPlusItemsOperation>
{
    private readonly DbSessionManager _DbSessionManager = dbSessionManager;
    private readonly IPortalService _PortalService = portalService;

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FreemiumOverageRequirement requirement, MoveCloudPlusItemsOperation operation)
    {
        if (context.HasMet(requirement))
            return;

        var session = _DbSessionManager.Current();

        // An empty organization id skips both the subscription and the count checks.
        if (operation.Organization.Id == Guid.Empty)
        {
            context.Succeed(requirement);
            return;
        }

        // Check if Cloud+ subscription
        var isMemberOfCloud = await _PortalService.IsSubscribedAsync(operation.Organization);

        // Succeed if Cloud+ subscriber
        if (isMemberOfCloud)
        {
            context.Succeed(requirement);
            return;
        }

        // Check freemium limits for free tier users

        // Get current document count
        var documentCount = FilesystemNode.GetNumberOfFilesForSubInstance(
            operation.Organization,
            session, FileType.Document);

        // Get current whiteboard count
        var whiteboardCount = FilesystemNode.GetNumberOfFilesForSubInstance(
            operation.Organization,
            session, FileType.Whiteboard);

        // The limits apply to totals after the move. For example, 9 existing documents plus 2
        // moved gives 11, which is over 10 and so unmet. Two existing whiteboards plus 1 moved
        // gives 3, which is not over 3 and so within the limit.
        documentCount += operation.DocumentCount;
        whiteboardCount += operation.WhiteboardCount;

        // Crossing either limit is enough to withhold success.
        var isUserReachToThereshold = documentCount > 10 || whiteboardCount > 3;

        // Free tier user within limits
        if (!isUserReachToThereshold)
        {
            // Past the limits the method ends without Succeed, leaving the requirement unmet
            // unless the whitelist handler grants it.
            context.Succeed(requirement);
            return;
        }
    }
}

internal class MoveFilesystemItemsFreemiumWhitelistHandler(FreemiumWhitelistService freemiumWhitelistService)
    : AuthorizationHandler<FreemiumOverageRequirement, MoveCloudPlusItemsOperation>
{
    private readonly FreemiumWhitelistService _FreemiumWhitelistService = freemiumWhitelistService;

    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FreemiumOverageRequirement requirement, MoveCloudPlusItemsOperation operation)
    {
        if (context.HasMet(requirement))
            return Task.CompletedTask;

        // Whitelisting is keyed on the organization id only, regardless of the counts being moved.
        if (_FreemiumWhitelistService.IsWhitelisted(operation.Organization.Id))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
