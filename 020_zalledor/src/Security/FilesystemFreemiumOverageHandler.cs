/*
 * Decides the free-plan overage requirement for one filesystem. A filesystem with no organization
 * passes at once. Otherwise the organization is loaded through the current database session, and
 * exempt organizations pass. The rest pass only while their prototype and design counts stay
 * within the limits, counting the file about to be created.
 */
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;

namespace zalledor.Security;

/// <summary>
/// The free-plan limits of SubInstanceFreemiumOverageHandler (10 prototypes, 3 designs), applied to
/// the filesystem's organization. Filesystems without an organization, sub-instances, whitelisted
/// and subscribed organizations pass.
/// </summary>
internal class FilesystemFreemiumOverageHandler(DbSessionManager dbSessionManager, IPortalService portalService,
        FreemiumWhitelistService freemiumWhitelistService)
    : AuthorizationHandler<FilesystemFreemiumOverageRequirement, Filesystem>
{
    private readonly DbSessionManager _DbSessionManager = dbSessionManager;
    private readonly IPortalService _PortalService = portalService;
    private readonly FreemiumWhitelistService _FreemiumWhitelistService = freemiumWhitelistService;

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context,
        FilesystemFreemiumOverageRequirement requirement, Filesystem filesystem)
    {
        if (context.HasMet(requirement))
            return;

        if (filesystem.SubInstanceId == Guid.Empty)
        {
            context.Succeed(requirement);
            return;
        }

        var session = _DbSessionManager.Current();
        var organization = SubInstance.GetSubInstanceByGuid(filesystem.SubInstanceId, session);
        // An unknown organization is refused rather than treated as free.
        if (organization is null)
            return;

        // The subscription check is awaited last, so sub-instances and whitelisted organizations
        // pass without a portal call.
        if (organization.IsSubInstance || _FreemiumWhitelistService.IsWhitelisted(organization.Id)
            || await _PortalService.IsSubscribedAsync(organization))
        {
            context.Succeed(requirement);
            return;
        }

        int prototypes = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Prototype);
        int designs = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Design);
        // With a null file type, or any other type, neither count grows. For example, an
        // organization holding 10 prototypes passes a plain check but fails when the requirement
        // asks to create an eleventh prototype.
        switch (requirement.FileType)
        {
            case FileType.Prototype:
                prototypes++;
                break;
            case FileType.Design:
                designs++;
                break;
        }

        // Both limits are inclusive. Not calling Succeed leaves the requirement unmet, which fails
        // the policy without calling Fail.
        if (prototypes <= 10 && designs <= 3)
        {
            context.Succeed(requirement);
        }
    }
}
