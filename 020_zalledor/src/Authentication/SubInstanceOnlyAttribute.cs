/*
 * Action filter that sends requests without a sub-instance Guid to the Filesystem NotFound route,
 * running at Order 305 between SubInstanceAuth (300) and SubInstancePublisher (310).
 */
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

namespace zalledor.Authentication
{
	public class SubInstanceOnlyAttribute : ActionFilterAttribute
	{
		public SubInstanceOnlyAttribute()
		{
			Order = 305;
		}

		public override void OnActionExecuting(ActionExecutingContext filterContext)
		{
			Guid subInstanceGuid = filterContext.HttpContext.GetSubInstanceGuid();
			if (subInstanceGuid == Guid.Empty)
			{
				filterContext.Result = new RedirectToRouteResult(
						new RouteValueDictionary(
					new { Controller = "Filesystem", Action = "NotFound" }));
			}
			base.OnActionExecuting(filterContext);
		}
	}
}
