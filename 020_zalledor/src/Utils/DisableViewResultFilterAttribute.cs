/*
 * Action filter that runs after an action and replaces any view result whose name is not in the
 * whitelist with the Show_NotFound view, logging a warning with the view name and request path. An
 * action keeps its view when its filter descriptors include DisableViewResultOverrideAttribute.
 */
using ValdeRo.Utility;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    public class DisableViewResultFilterAttribute : ActionFilterAttribute
    {
        public static List<string> _WhitelistedViews = new() { "Show_NotFound", "Redirect_GoContent" };
        public override void OnActionExecuted(ActionExecutedContext context)
        {
            // Non-view results such as JSON or redirects pass through untouched, and the name
            // match is exact via List.Contains.
            if (context.Result is ViewResult result && !_WhitelistedViews.Contains(result.ViewName))
            {
                var views = context.ActionDescriptor.FilterDescriptors.Any(x => x.Filter is DisableViewResultOverrideAttribute);
                if (!views)
                {
                    Log.Warn("Blocking view " + result.ViewName + " " + context.HttpContext.Request.Path);
                    context.Result = new ViewResult() { ViewName = "Show_NotFound" };
                }
            }
            base.OnActionExecuted(context);
        }
    }
}
