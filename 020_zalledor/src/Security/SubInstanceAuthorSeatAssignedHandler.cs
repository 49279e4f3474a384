using ValdeRo.Model;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Services;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using NHibernate;
using System.Threading.Tasks;
using static ValdeRo.Model.NH.User;


namespace zalledor.Security;
class SubInstanceAuthorSeatAssignedHandler : AuthorizationHandler<SubInstanceAuthorSeatAssignedRequirement, SubInstance>
{
	private readonly IPortalService _PortalService;
	private readonly IHttpContextAccessor _HttpContextAccessor;

	public SubInstanceAuthorSeatAssignedHandler(IPortalService portalService, IHttpContextAccessor httpContextAccessor)
	{
		_PortalService = portalService;
		_HttpContextAccessor = httpContextAccessor;
	}

	/// <summary>
	/// Unlike the shortcut variant, this has no develop or whitelist exemption.
	/// </summary>
	protected async override Task HandleRequirementAsync(AuthorizationHandlerContext context, SubInstanceAuthorSeatAssignedRequirement requirement, SubInstance subInstance)
	{
		if (context.HasMet(requirement))
		{
			return;
		}

		// We need the user to execute this authorization:
		var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();

		if (user == null)
		{
			return;
		}

		// A null sub-instance leaves the requirement failed rather than throwing.
		if (subInstance == null)
		{
			return;
		}

		// In the case of an subscription we need to verify that the user has an Author Seat Assigned
		if (subInstance.IsSubInstance || await _PortalService.IsSubscribedAsync(subInstance))
		{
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
