/*
 * Lets an action run on a sub-instance only when the current user's Quaratia RP role there is
 * Allow; requests without a sub-instance Guid pass unchecked. A missing user or any other role
 * replaces the result: RP requests with a user get a NoPermissionToAccess JSON reply, and other
 * denials go through HandleNoPermissions, which answers Axversion requests, AJAX requests or
 * redirects to User/Login.
 */
using zalledor.Controllers;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;

namespace zalledor.Authentication
{
	public class SubInstancePublisherAttribute : ActionFilterAttribute
	{
		public SubInstancePublisherAttribute()
		{
			Order = 310;
		}

		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			ActionResult? result = CheckPermissions(filterContext);

			if (result != null)
			{
				filterContext.Result = result;
			}

			base.OnActionExecuting(filterContext);
		}

		private ActionResult? CheckPermissions(ActionExecutingContext currFilterContext)
		{
			var subInstanceGuid = currFilterContext.HttpContext.GetSubInstanceGuid();

			if (subInstanceGuid == Guid.Empty)
			{
				return null;
			}

			// The action must have a currentUser argument: the indexer throws when the key is
			// absent, and a value that is not a User becomes null.
			var currentUser = currFilterContext.ActionArguments["currentUser"] as User;

			if (currentUser == null)
			{
				// A missing user goes straight to HandleNoPermissions, without the RP check below.
				return HandleNoPermissions(currFilterContext);
			}

			var userRole = currentUser.GetQuaratiaRpRole(subInstanceGuid);

			if (userRole == User.UserQuaratiaRpRole.Allow)
			{
				// allowed
				return null;
			}

			// not allowed
			if (currFilterContext.HttpContext.IsRpRequest())
			{
				return VersionsController.JsonNet(null, false, RpErrorTypes.NoPermissionToAccess);// Axshare will need to try logging back in, and not just log out the user.
			}
			else
			{
				return HandleNoPermissions(currFilterContext);
			}
		}

		private ActionResult? HandleNoPermissions(ActionExecutingContext currFilterContext)
		{
			if (IsAxversionAttribute.IsAxversionRequest(currFilterContext))
				return new JsonResult(new RpResponseObject(false, RpErrorTypes.None) { ErrorType = RpErrorTypes.NoPermissionToAccess }); // Axshare will need to try logging back in, and not just log out the user.
			if (IsJsonAttribute.IsAjaxRequest(currFilterContext))
			{
				var loResponse = new RpResponseObject(false, RpErrorTypes.NoPermissionToAccess)
				{
					errorMessage = "You do not have sufficient permissions to perform this action."
				};

				// Any method other than POST, not just GET, gets a JSONP reply.
				if (currFilterContext.HttpContext.Request.Method != HttpMethods.Post)
				{
					return new JsonpResult(loResponse);
				}
				else
				{
					return new JsonResult(loResponse);
				}
			}
			else
			{
				var routeValues = new RouteValueDictionary
				{
					{ "Controller", "User" }, { "Action", "Login" }
				};
				return new RedirectToRouteResult(routeValues);
			}
		}
	}
}
