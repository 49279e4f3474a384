/*
 * Meets the freemium-overage requirement when the SubInstance is a sub-instance, has a
 * subscription, or stays within the freemium file limits. The counts are read through the current
 * database session.
 */
using ValdeRo.Model;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Security;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;
using System.Threading.Tasks;


namespace zalledor.Security;
class SubInstanceFreemiumOverageHandler : AuthorizationHandler<SubInstanceFreemiumOverageRequirement, SubInstance>
{
	private readonly DbSessionManager _DbSessionManager;
	private readonly IPortalService _PortalService;

	public SubInstanceFreemiumOverageHandler(DbSessionManager dbSessionManager, IPortalService portalService)
	{
		_DbSessionManager = dbSessionManager;
		_PortalService = portalService;
	}

	protected async override Task HandleRequirementAsync(AuthorizationHandlerContext context, SubInstanceFreemiumOverageRequirement requirement, SubInstance subInstance)
	{
		if (context.HasMet(requirement))
		{
			return;
		}

		ISession session = _DbSessionManager.Current();

		// A null resource leaves the requirement unmet, so the policy fails instead of throwing.
		if (subInstance == null)
		{
			return;
		}

		if (subInstance.IsSubInstance)
		{
			context.Succeed(requirement);
			return;
		}

		if (await _PortalService.IsSubscribedAsync(subInstance))
		{
			context.Succeed(requirement);
			return;
		}

		// Get the current amount of files on freemium:
		int numberOfPrototypes = FilesystemNode.GetNumberOfFilesForSubInstance(subInstance, session, FileType.Prototype);
		int numberOfSpecifications = FilesystemNode.GetNumberOfFilesForSubInstance(subInstance, session, FileType.Document);
		int numberOfTemplates = FilesystemNode.GetNumberOfPublishedTemplatesForSubInstance(subInstance, session);
		// The argument true is publishedOnly, so only published libraries are counted.
		int numberOfLibraries = FilesystemNode.GetNumberOfLibrariesForSubInstance(subInstance, session, true);

		// The limits are inclusive: 10 prototypes, 3 specification documents, 1 published template
		// and 1 published library. For example, 11 prototypes with nothing else leaves the
		// requirement unmet.
		if (numberOfPrototypes <= 10 && numberOfSpecifications <= 3 && numberOfTemplates <= 1 && numberOfLibraries <= 1)
		{
			context.Succeed(requirement);
		}
	}
}
