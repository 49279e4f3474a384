/*
 * Marker filters that tag an MVC action so that later filters, chiefly the read-only mode check,
 * can treat it differently. Some write a flag into the action's arguments before it runs. Others
 * are detected only by scanning the context's filter list through their static helpers. Their
 * Order values decide when their OnActionExecuting runs relative to other ordered filters, with
 * lower numbers running first.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    /// <summary>
    /// Allows this action method to run while the server is in read-only mode.
    /// </summary>
    public class AllowReadOnlyModeAttribute : ActionFilterAttribute
    {
        public const string ALLOW_READ_ONLY_KEY = "AllowReadOnlyMode";

        public AllowReadOnlyModeAttribute()
        {
            // Order 17 is lower than the read-only check's 34, so this flag is already in place
            // when that check reads it.
            Order = 17;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // The flag is written to both the action arguments, which is where
            // ReadOnlyModeCheckAttribute looks, and the request's Items.
            filterContext.ActionArguments[ALLOW_READ_ONLY_KEY] = true;
            filterContext.HttpContext.Items[ALLOW_READ_ONLY_KEY] = true;

            base.OnActionExecuting(filterContext);
        }
    }
    public class IsAxversionAttribute : ActionFilterAttribute
    {
        public IsAxversionAttribute()
        {
            Order = 2;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.ActionArguments["IsAxversion"] = true;
            base.OnActionExecuting(filterContext);
        }

        public static bool IsAxversionRequest(ActionExecutingContext filterContext)
        {
            // True when this attribute is among the filters applied to the action, whether or not
            // its OnActionExecuting has run yet.
            return filterContext.Filters.Any(x => x is IsAxversionAttribute);
        }
    }

    public class IsPhysicalFileDownloadAttribute : ActionFilterAttribute
    {
        public IsPhysicalFileDownloadAttribute() {
            Order = 350;
        }

        public static bool IsPhysicalFileDownloadRequest(ActionExecutingContext filterContext)
        {
            return filterContext.Filters.Any(x => { return (x is IsPhysicalFileDownloadAttribute); });
        }
    }

    public class SkipLicenseForEnterpriseAttribute : ActionFilterAttribute
    {
        public SkipLicenseForEnterpriseAttribute()
        {
            Order = 30;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.ActionArguments["SkipLicenseForEnterprise"] = true;

            base.OnActionExecuting(filterContext);
        }

        public static bool ShouldSkipLicenseExpirationWorkflow(ActionExecutingContext filterContext)
        {
            var skipLicenseForEnterpriseFilter = filterContext.Filters.Any(x => x is SkipLicenseForEnterpriseAttribute);
            // Skipping needs both this attribute on the action and an isRpEnterprise action
            // argument that is true; if the key is missing, the result is false.
            return skipLicenseForEnterpriseFilter && filterContext.ActionArguments.ContainsKey("isRpEnterprise") && (bool)filterContext.ActionArguments["isRpEnterprise"];
        }
    }
}
