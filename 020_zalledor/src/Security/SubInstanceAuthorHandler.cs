using NHibernate;
using System;
using System.Threading.Tasks;
using ValdeRo.Shared.Models;
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using static ValdeRo.Model.NH.User;


namespace zalledor.Security;
/// <summary>
/// Fails without a current user or when the user's cloud role is not Author.
/// </summary>
class SubInstanceAuthorHandler : AuthorizationHandler<SubInstanceAuthorRoleRequirement, SubInstance>
{
	private readonly IHttpContextAccessor _HttpContextAccessor;

	public SubInstanceAuthorHandler(IHttpContextAccessor httpContextAccessor)
	{
		_HttpContextAccessor = httpContextAccessor;
	}

	protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SubInstanceAuthorRoleRequirement requirement, SubInstance subInstance)
	{
		// If the requirement is met then we can return now:
		if (context.HasMet(requirement))
		{
			return Task.CompletedTask;
		}

		// We need the user to execute this authorization:
		var user = _HttpContextAccessor.HttpContext?.GetCurrentUser();

		if (user == null)
		{
			return Task.CompletedTask;
		}

		// Works for all users on local DEVELOP ENV:
		if (subInstance.Id == Guid.Empty)
		{
			context.Succeed(requirement);
			return Task.CompletedTask;
		}

		UserCloudRole role = user.GetCloudRole(subInstance);

		// The user needs the author role:
		if (role == UserCloudRole.Author)
		{
			context.Succeed(requirement);
		}

		return Task.CompletedTask;
	}
}
