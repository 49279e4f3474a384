using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;

namespace zalledor.Security;

/// <summary>
/// Runs a named policy against the action's "filesystem" argument and answers with JSON instead
/// of running the action when it fails.
/// </summary>
internal class AuthorizeFilesystemAttribute : TypeFilterAttribute
{
	public AuthorizeFilesystemAttribute(string policyName) : base(typeof(AuthorizeFilesystemImpl))
	{
		Arguments = new object[] { policyName };
		// After model binding and the authentication filters, like AuthorizeSubInstance.
		Order = 200;
	}

	internal class AuthorizeFilesystemImpl(string policyName, IAuthorizationService authorizationService) : ActionFilterAttribute
	{
		private readonly string _Policy = policyName;
		private readonly IAuthorizationService _AuthorizationService = authorizationService;

		public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
		{
			// The argument must be named exactly "filesystem" and bound as a Filesystem.
			if (!filterContext.ActionArguments.TryGetValue("filesystem", out var value) || value is not Filesystem filesystem)
			{
				filterContext.Result = new JsonResult(ResponseObject.Fail);
				return;
			}

			var authorizationResult = await _AuthorizationService.AuthorizeAsync(filterContext.HttpContext.User, filesystem, _Policy);
			if (!authorizationResult.Succeeded)
			{
				var rpErrorType = FilesystemAuthorizationUtils.GetErrorType(authorizationResult);
				filterContext.Result = new JsonResult(AuthorizationResponseObject.Fail(filesystem.SubInstanceId.ToString(), rpErrorType));
				return;
			}

			await next();
		}
	}
}
