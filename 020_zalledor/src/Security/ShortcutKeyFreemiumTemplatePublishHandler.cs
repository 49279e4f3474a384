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
/// Limits a free-plan organization to one template and one parent library when it adds a shared
/// asset filesystem.
/// </summary>
class ShortcutKeyFreemiumTemplatePublishHandler : AuthorizationHandler<ShortcutKeyFreemiumTemplatePublishRequirement, ShortcutKey>
{
	private readonly DbSessionManager _DbSessionManager;
	private readonly IPortalService _PortalService;
	private readonly FreemiumWhitelistService _FreemiumWhitelistService;

	public ShortcutKeyFreemiumTemplatePublishHandler(DbSessionManager dbSessionManager, IPortalService portalService, FreemiumWhitelistService freemiumWhitelistService)
	{
		_DbSessionManager = dbSessionManager;
		_PortalService = portalService;
		_FreemiumWhitelistService = freemiumWhitelistService;
	}

	protected async override Task HandleRequirementAsync(AuthorizationHandlerContext context, ShortcutKeyFreemiumTemplatePublishRequirement requirement, ShortcutKey shortcutKey)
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

		// Let templates be always published:
		bool published = Template.IsPublished(shortcutKey, session);

		if (published)
		{
			context.Succeed(requirement);
			return;
		}

		// Check if the shortcut is to a shared asset filesystenode of the type library or template:
		// If not we can finish here because the requirement is only working for them:
		Filesystem? filesystem = Filesystem.GetByShortcut(shortcutKey, session);

		// Shortcuts that are not to a shared asset filesystem leave this requirement failed.
		if (filesystem == null || !filesystem.IsSharedAssetFilesystem())
		{
			return;
		}

		// Only allow the addition of 1 Template Filesystem:
		if (filesystem.Type == FilesystemType.Template)
		{
			// Get the current amount of Templates on freemium:
			int numberOfTemplates = FilesystemNode.GetNumberOfPublishedTemplatesForSubInstance(organization, session);

			// The new template is counted in, so this passes only when none is published yet.
			if (numberOfTemplates + 1 <= 1)
			{
				context.Succeed(requirement);
			}
		}
		else if(filesystem.Type == FilesystemType.Library)
		{
			// Only allow the addition of 1 Library Filesystem:
			// Get the current amount of Libraries on freemium:
			int numberOfLibraries = FilesystemNode.GetNumberOfLibrariesForSubInstance(organization, session, publishedOnly: true);

			if (numberOfLibraries + 1 <= 1)
			{
				context.Succeed(requirement);
			}
		}
	}
}
