/*
 * Action filter that sets a 404 result when the request fails ValidSecurityToken, so the action
 * never runs; Order -1 places it before filters left at the default order 0.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    public class ValidateSecurityTokenAttribute : ActionFilterAttribute
    {
        public ValidateSecurityTokenAttribute()
        {
            this.Order = -1;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (!filterContext.HttpContext.Request.ValidSecurityToken()) {
                filterContext.Result = new NotFoundResult();
            }
        }
    }
}
