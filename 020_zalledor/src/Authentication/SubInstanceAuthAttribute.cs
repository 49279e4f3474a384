/*
 * Restricts MVC actions to users holding a given role on the organization (sub-instance) that the
 * request targets. The attribute is a TypeFilterAttribute, so its inner filter is created through
 * the service container with a DbSessionManager and the roles passed to the attribute. Before the
 * action runs, the filter either blocks sub-instance hosts outright or resolves the sub-instance
 * and the current user and checks the user's type against the roles. A denial replaces the action
 * result with an RP error, a JSON reply or a redirect to User/Login; requests with no resolvable
 * sub-instance pass.
 */
using zalledor.Controllers;
using zalledor.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using NHibernate;

namespace zalledor.Authentication
{
	/// <summary>
	/// Authentication attribute that checks for authentication on a subinstance
	/// </summary>
	public class SubInstanceAuthAttribute : TypeFilterAttribute
	{
		public SubInstanceAuthAttribute(params SubInstanceAuthRole[] roles) : base(typeof(SubInstanceAuthAttributeImpl))
		{
			// The roles array is wrapped in an object array so it reaches the params constructor
			// argument as one value; Order 300 runs this before SubInstanceOnly (305) and
			// SubInstancePublisher (310).
			Arguments = new object[] { roles };
			Order = 300;
		}

		private class SubInstanceAuthAttributeImpl : ActionFilterAttribute
		{
			private readonly DbSessionManager _DbSessionManager;

			public SubInstanceAuthRole[] Roles { get; private set; }

			public SubInstanceAuthAttributeImpl(DbSessionManager dbSessionManager, params SubInstanceAuthRole[] roles)
			{
				_DbSessionManager = dbSessionManager;
				Roles = roles;
				Order = 300;
			}

			public override void OnActionExecuting(ActionExecutingContext filterContext)
			{
				ActionResult? result;

				// BlockedForSubInstance wins over any other roles listed with it.
				if (Roles.Contains(SubInstanceAuthRole.BlockedForSubInstance))
				{
					result = BlockSubInstanceUsers(filterContext);
				}
				else
				{
					result = CheckSubInstanceAuth(filterContext);
				}

				// A null result means access is allowed; setting Result stops the action from
				// running.
				if (result != null)
				{
					filterContext.Result = result;
				}

				base.OnActionExecuting(filterContext);
			}

			private static ActionResult? BlockSubInstanceUsers(ActionExecutingContext filterContext)
			{
				// Only sub-instance hosts are blocked; main-host requests pass.
				bool isSubInstance = HostUrlFunctions.IsSubInstance(filterContext.HttpContext);
				if (isSubInstance)
					return RedirectToLoginPage(filterContext);
				return null;
			}

			private ActionResult? CheckSubInstanceAuth(ActionExecutingContext filterContext)
			{
				SubInstance? sub = GetSubInstance(filterContext);

				// Without a sub-instance there is nothing to check against, so the action runs.
				if (sub == null || sub.Id == Guid.Empty)
					return null;

				User? user = GetCurrentUser(filterContext);

				if (user == null)
					return RedirectToLoginPage(filterContext);

				// A null type skips every allow rule and falls through to the denial below.
				User.UserType? type = user.GetTypeOrDefault(sub);

				if (type is not null)
				{
					// Sysadmins pass whatever roles are listed.
					if (type == User.UserType.Sysadmin)
						return null;

					// Allow guests if role is guest
					if (Roles.Contains(SubInstanceAuthRole.Guest))
						return null;

					// Guest admits any user with a non-null type on the sub-instance, even when it
					// is not the first role listed.
					if (CheckPermission(type.Value, Roles))
						return null;
				}

				// RP clients get a JSON error instead of a redirect.
				if (filterContext.HttpContext.IsRpRequest())
					return VersionsController.JsonNet(null, false, RpErrorTypes.NoPermissionToAccess);

				return RedirectToLoginPage(filterContext);
			}

			private SubInstance? GetSubInstance(ActionExecutingContext context)
			{
				// use subinstance from url if it exists
				SubInstance? sub = context.HttpContext.GetSubInstanceObject();
				// A sub-instance taken from the URL wins over action arguments.
				if (sub != null && sub.Id != Guid.Empty)
					return sub;

				if (context.ActionArguments.TryGetValue("organization", out var arg) && arg is SubInstance argSub)
					return argSub;

				// we need to fetch it from db as some actions require us to pass the subinstance owner guid instead of the current subinstance
				if (context.ActionArguments.TryGetValue("organizationId", out var organizationGuidArg) && organizationGuidArg is string organizationGuidStr)
					if (Guid.TryParse(organizationGuidStr, out Guid guid))
					{
						// A string that fails to parse as a Guid skips the lookup and returns
						// null.
						ISession session = _DbSessionManager.Current();
						SubInstance? subByGuid = SubInstance.GetSubInstanceByGuid(guid, session);
						return subByGuid;
					}

				return null;
			}

			private static User? GetCurrentUser(ActionExecutingContext context)
			{
				// A bound currentUser argument is used before the one on the HttpContext.
				if (context.ActionArguments.TryGetValue("currentUser", out var arg) && arg is User currentUser)
					return currentUser;

				HttpContext httpContext = context.HttpContext;
				return httpContext.GetCurrentUser();
			}

			private static bool CheckPermission(User.UserType userType, SubInstanceAuthRole[] specifiedRoles)
			{
				// Returns true on the first role the type satisfies; for roles [Author] and an
				// Admin user the Author case accepts Admin, giving true, while [Admin] with a
				// TechnicalAdmin user gives false.
				foreach (SubInstanceAuthRole specifiedRole in specifiedRoles)
				{
					switch (specifiedRole)
					{
						case SubInstanceAuthRole.Admin:
							// The continue statements move on to the next listed role, not out of
							// the switch.
							if (userType != User.UserType.Admin)
								continue;
							break;
						case SubInstanceAuthRole.TechnicalAdmin:
							if (userType != User.UserType.TechnicalAdmin)
								continue;
							break;
						case SubInstanceAuthRole.Author:
							if (userType != User.UserType.Author &&
								userType != User.UserType.Admin &&
								userType != User.UserType.TechnicalAdmin)
								continue;
							break;
						default:
							// Guest, BlockedForSubInstance and any other role never grant access
							// here.
							continue;
					}

					return true;
				}

				return false;
			}

			#region Redirection

			/// <summary>
			/// Redirects to the login page if authorization is unsuccessful
			/// </summary>
			/// <param name="currFilterContext">Action executing context</param>
			/// <returns>The result that stops the action</returns>
			private static ActionResult RedirectToLoginPage(ActionExecutingContext currFilterContext)
			{
				if (IsAxversionAttribute.IsAxversionRequest(currFilterContext))
					return new JsonResult(new RpResponseObject(false, RpErrorTypes.None) { ErrorType = RpErrorTypes.NoPermissionToAccess }); // Axshare will need to try logging back in, and not just log out the user.
				if (IsJsonAttribute.IsAjaxRequest(currFilterContext))
				{
					var method = currFilterContext.HttpContext.Request.Method;
					// AJAX GET requests get JSONP; every other method gets JSON sent as
					// text/plain.
					if (method == "GET")
					{
						return new JsonpResult(new { success = false, redirect = "/" });
					}
					else
					{
						return new JsonResult(new { success = false, redirect = "/" }) { ContentType = "text/plain" };
					}
				}
				else
				{
					// Ordinary page requests are sent to the User/Login route.
					var routeValues = new RouteValueDictionary
					{
						{ "Controller", "User" }, { "Action", "Login" }
					};
					return new RedirectToRouteResult(routeValues);
				}
			}

			#endregion
		}
	}
}
