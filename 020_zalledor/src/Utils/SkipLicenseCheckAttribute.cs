using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils;

/// <summary>
/// Labels the specified controller action as one that doesn't need to pass through the LicenseCheckAttribute filter.
/// </summary>
public class SkipLicenseCheckAttribute : ActionFilterAttribute
{
    public const string SKIP_LICENSE_KEY = "SkipLicenseCheck";

    public SkipLicenseCheckAttribute()
    {
        // Order 25 sets the marker before filters with a higher Order read ActionArguments.
        Order = 25;
    }

    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
        // Take the action argument and modify it so that the License Check knows that it shouldn't run.
        filterContext.ActionArguments[SKIP_LICENSE_KEY] = true;
        base.OnActionExecuting(filterContext);
    }
}
