/*
 * Stops the decorated MVC action from running unless AxConfig.ON_PREM is set and setup isn't
 * disabled, swapping in a not-found result instead. Ajax requests get a JSON body whose redirect
 * field points to /fs/NotFound, while other requests are redirected to the Filesystem controller's
 * NotFound action.
 */
using System;

using ValdeRo.Config;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.AspNetCore.Routing;

namespace zalledor.Utils
{
    public class SetupAvailableAttribute : ActionFilterAttribute
    {
        public SetupAvailableAttribute()
        {
            // Filters with a lower Order run first, so this check runs after them.
            Order = 400;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (!AxConfig.ON_PREM || AxConfig.Current.DisableSetup)
            {

                if (IsJsonAttribute.IsAjaxRequest(filterContext))
                {
                    switch (filterContext.HttpContext.Request.Method)
                    {
                        case "GET":
                            filterContext.Result = new JsonpResult(new { success = false, redirect = "/fs/NotFound" });
                            break;
                        default:
                            filterContext.Result = new JsonResult(new { success = false, redirect = "/fs/NotFound" }) { ContentType = "text/plain" };
                            break;
                    }
                }
                else
                {
                    filterContext.Result = new RedirectToRouteResult(
                            new RouteValueDictionary
                            {
                                { "Controller", "Filesystem" },
                                { "Action", "NotFound" }
                            });
                }
            }
            // Once Result is set above, the action is short-circuited even though the base call
            // still runs.
            base.OnActionExecuting(filterContext);
        }
    }
}
