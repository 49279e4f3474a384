using ValdeRo.Model.NH;
using zalledor.Security;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using NHibernate;
using System;
using System.Threading.Tasks;


namespace zalledor.Security;
/// <summary>
/// Decides whether a free-plan organization stays within its file limits after converting a
/// shortcut from publish to cloud.
/// </summary>
class ShortcutKeyFreemiumConvertHandler : AuthorizationHandler<ShortcutKeyFreemiumConvertRequirement, ShortcutKey>
{
	private readonly DbSessionManager _DbSessionManager;
	private readonly IPortalService _PortalService;
	private readonly FreemiumWhitelistService _FreemiumWhitelistService;

	public ShortcutKeyFreemiumConvertHandler(DbSessionManager dbSessionManager, IPortalService portalService, FreemiumWhitelistService freemiumWhitelistService)
	{
		_DbSessionManager = dbSessionManager;
		_PortalService = portalService;
		_FreemiumWhitelistService = freemiumWhitelistService;
	}

	protected async override Task HandleRequirementAsync(AuthorizationHandlerContext context, ShortcutKeyFreemiumConvertRequirement requirement, ShortcutKey shortcutKey)
	{
		if (context.HasMet(requirement))
		{
			return;
		}

		// If the shortcut not online type we assume there is no problem:
		if (!ShortcutFunctions.Online(shortcutKey.Type))
		{
			context.Succeed(requirement);
			return;
		}

		// We use the current session, otherwise we could end up with entities from different sessions...
		ISession session = _DbSessionManager.Current();

		SubInstance? organization = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);

		if (organization == null)
		{
			return;
		}

		// Works for all users on local DEVELOP ENV:
		if (organization.Id == Guid.Empty)
		{
			context.Succeed(requirement);
			return;
		}

		// The requirement is only working for organizations not for subinstances:
		if (organization.IsSubInstance)
		{
			context.Succeed(requirement);
			return;
		}

		// The requirement is not working for Accounts in the whitelist:
		if (_FreemiumWhitelistService.IsWhitelisted(organization.Id))
		{
			context.Succeed(requirement);
			return;
		}

		// Allow all users if there is a subscription:
		if (await _PortalService.IsSubscribedAsync(organization))
		{
			context.Succeed(requirement);
			return;
		}

		// Get the current amount of files on freemium:
		int numberOfPrototypes = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Prototype);
		int numberOfSpecifications = FilesystemNode.GetNumberOfFilesForSubInstance(organization, session, FileType.Document);

		// Since the user is currently trying to switch from publish to cloud
		// we need to consider that after switching to the cloud the user will have one version only instead of two!
		numberOfSpecifications++;
		numberOfPrototypes--;

		// Free-plan limits are at most 10 prototypes and at most 3 specifications.
		if (numberOfPrototypes <= 10 && numberOfSpecifications <= 3)
		{
			context.Succeed(requirement);
		}
	}
}
