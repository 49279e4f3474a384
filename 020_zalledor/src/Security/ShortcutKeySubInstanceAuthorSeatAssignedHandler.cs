using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Security;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;
using System;
using System.Threading.Tasks;
using static ValdeRo.Model.NH.User;


namespace zalledor.Security;
/// <summary>
/// Checks that the user holds an author seat in the shortcut's sub-instance before acting on an
/// online shortcut. Returning without Succeed leaves the requirement failed, which maps to
/// NoAuthorSeat.
/// </summary>
class ShortcutKeySubInstanceAuthorSeatAssignedHandler : AuthorizationHandler<ShortcutKeySubInstanceAuthorSeatAssignedRequirement, ShortcutKey>
{
	private readonly DbSessionManager _DbSessionManager;
	private readonly IPortalService _PortalService;
	private readonly FreemiumWhitelistService _FreemiumWhitelistService;
	private readonly IHttpContextAccessor _HttpContextAccessor;

	public ShortcutKeySubInstanceAuthorSeatAssignedHandler(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor, IPortalService portalService, FreemiumWhitelistService freemiumWhitelistService)
	{
		_DbSessionManager = dbSessionManager;
		_PortalService = portalService;
		_FreemiumWhitelistService = freemiumWhitelistService;
		_HttpContextAccessor = httpContextAccessor;
	}

	protected async override Task HandleRequirementAsync(AuthorizationHandlerContext context, ShortcutKeySubInstanceAuthorSeatAssignedRequirement requirement, ShortcutKey shortcutKey)
	{
		// Another handler for the same requirement may already have succeeded, so the lookups
		// below are skipped.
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

		// We need the user to execute this authorization:
		var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();

		// Without a current user no seat can be checked, so the requirement stays failed.
		if (user == null)
		{
			return;
		}

		// Now we fetch the subInstance for the shortcut to check whether it has set the Author Seat Assigned for the user:
		ISession session = _DbSessionManager.Current();

		SubInstance? subInstance = SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, session);

		// An unknown sub-instance leaves the requirement failed rather than throwing.
		if (subInstance == null)
		{
			return;
		}

		// An empty Guid marks the local DEVELOP instance, where every user passes.
		if (subInstance.Id == Guid.Empty)
		{
			// The case of DEVELOP:
			context.Succeed(requirement);
			return;
		}

		// Publish templates are a special case, they always get their own subdomain as an own instance with a random SubInstance!
		// Therefore we do not want to check the seat assignment for them:
		if (shortcutKey.Type == FileType.PublishTemplate)
		{
			context.Succeed(requirement);
			return;
		}

		// If the account is whitelisted, we succeed immediately:
		if(_FreemiumWhitelistService.IsWhitelisted(subInstance.Id))
		{
			context.Succeed(requirement);
			return;
		}

		// In the case of an subscription we need to verify that the user has an Author Seat Assigned
		if (subInstance.IsSubInstance || await _PortalService.IsSubscribedAsync(subInstance))
		{
			// Only the Author seat passes; any other seat leaves the requirement failed.
			var seatType = user.GetCloudSeat(subInstance);

			if (seatType == CloudSeat.Author)
			{
				context.Succeed(requirement);
			}
		}
		else
		{
			// In the case of a freemium account we succeed because the user seat is not relevant in this case:
			context.Succeed(requirement);
		}	
	}
}
