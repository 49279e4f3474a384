/*
 * Guards an MVC action by running a named authorization policy against the SubInstance bound to
 * the action's "organization" argument. The attribute only carries the policy name.
 * TypeFilterAttribute creates the inner filter and supplies the IAuthorizationService from
 * dependency injection. The filter either sets a JSON failure result, which skips the action, or
 * calls next().
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using System.Threading.Tasks;
using ValdeRo.Shared.Models;

namespace zalledor.Security;

internal class AuthorizeSubInstance : TypeFilterAttribute
{
	public AuthorizeSubInstance(string policyName) : base(typeof(AuthorizeSubInstanceImpl))
	{
		Arguments = new object[] { policyName };
		// Filters with a lower Order value run before this one.
		Order = 200;
	}

	internal class AuthorizeSubInstanceImpl : ActionFilterAttribute
	{
		private readonly string _Policy;
		private readonly IAuthorizationService _AuthorizationService;

		public AuthorizeSubInstanceImpl(string policyName, IAuthorizationService authorizationService)
		{
			_Policy = policyName;
			_AuthorizationService = authorizationService;
		}

		private static SubInstance? GetSubInstance(ActionExecutingContext context)
		{
			// The argument must be named exactly "organization" and bound as a SubInstance. Any
			// other name or type yields null.
			if (context.ActionArguments.TryGetValue("organization", out var value))
			{
				if (value is SubInstance organization)
				{
					return organization;
				}
			}

			return null;
		}


		public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
		{
			var organization = GetSubInstance(filterContext);

			// A missing organization produces the generic failure response rather than a
			// policy-specific error, and the action never runs.
			if (organization == null)
			{
				var response = ResponseObject.Fail;
				filterContext.Result = new JsonResult(response);
				return;
			}
			else
			{
				var authorizationResult = await _AuthorizationService.AuthorizeAsync(filterContext.HttpContext.User, organization, _Policy);

				if (!authorizationResult.Succeeded)
				{
					var rpErrorType = OrganizationAuthorizationErrorUtils.GetErrorType(authorizationResult);
					var response = AuthorizationResponseObject.Fail(organization.Id.ToString(), rpErrorType);
					filterContext.Result = new JsonResult(response);
					return;
				}
			}

			await next();
		}
	}
}
