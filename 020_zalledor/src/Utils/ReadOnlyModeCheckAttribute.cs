/*
 * Blocks actions while the configured read-only mode is on; when the mode is off, every request
 * passes. When it is on, physical file downloads get a 'no longer available' view. Actions flagged
 * by AllowReadOnlyMode, or qualifying for the enterprise license skip, go through. Every other
 * request is short-circuited with a response shaped for its caller: RP JSON, JSONP or JSON for
 * ajax, or a 'not available' view.
 */
using ValdeRo.Config;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    /// <summary>
    /// Returns a 'not available' view / response, if we are in read only mode.
    /// This check applies to all requests, unless they are marked with the [AllowReadOnlyMode] attribute.
    /// </summary>
    public class ReadOnlyModeCheckAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// A static field initialized once when the type is initialized, so later configuration
        /// changes do not reach it.
        /// </summary>
        public static string ReadOnlyMessage = AxConfig.Current.ReadOnlyMessage;

        public ReadOnlyModeCheckAttribute()
        {
            // Order 34 runs after AllowReadOnlyMode (17) and SkipLicenseForEnterprise (30), so any
            // flags they set are present when checked here.
            Order = 34;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (!AxConfig.Current.ReadOnlyMode)
            {
                base.OnActionExecuting(filterContext);
                return;
            }

            // Checked before the allow flag, so downloads are blocked even on actions marked
            // AllowReadOnlyMode.
            if (IsPhysicalFileDownloadAttribute.IsPhysicalFileDownloadRequest(filterContext))
            {
                filterContext.Result = new ViewResult { ViewName = "Show_NoLongerAvailable" };
                return;
            }

            object? allow;
            filterContext.ActionArguments.TryGetValue(AllowReadOnlyModeAttribute.ALLOW_READ_ONLY_KEY, out allow);
            // The flag is written only by AllowReadOnlyModeAttribute; when the key is missing,
            // allow stays null.
            if (allow != null && (bool)allow)
            {
                base.OnActionExecuting(filterContext);
                return;
            }

            if (SkipLicenseForEnterpriseAttribute.ShouldSkipLicenseExpirationWorkflow(filterContext))
            {
                base.OnActionExecuting(filterContext);
                return;
            }

            // Setting a result here stops the action from running.
            SetResult(filterContext);
            base.OnActionExecuting(filterContext);
        }

        private void SetResult(ActionExecutingContext filterContext)
        {
            var error = RpErrorTypes.InReadonlyMode;
            var message = ReadOnlyMessage;

            ActionResult result;
            // RP client calls, then ajax calls, then page requests each get the error in their own
            // format; the ajax test comes from IsJsonAttribute.
            if (IsAxversionAttribute.IsAxversionRequest(filterContext))
            {
                result = new JsonResult(new RpResponseObject(false, RpErrorTypes.None, "")
                {
                    ErrorType = error,
                    message = message
                });
            }
            else if (IsJsonAttribute.IsAjaxRequest(filterContext))
            {
                var request = filterContext.HttpContext.Request;
                // GET ajax calls get JSONP, and other methods get JSON sent as text/plain.
                if (HttpMethods.IsGet(request.Method))
                {
                    result = new JsonpResult(new ResponseObject<ApiErrorData>
                    {
                        success = false,
                        errorMessage = message,
                        message = message,
                        data = new ApiErrorData { ApiErrorType = ApiErrorTypes.ReadOnlyError }
                    });
                }
                else
                {
                    result = new JsonResult(new ResponseObject<ApiErrorData>
                    {
                        success = false,
                        errorMessage = message,
                        message = message,
                        data = new ApiErrorData { ApiErrorType = ApiErrorTypes.ReadOnlyError }
                    })
                    {
                        ContentType = "text/plain"
                    };
                }
            }
            else
            {
                result = new ViewResult { ViewName = "Show_NotAvailable" };
            }
            filterContext.Result = result;
        }
    }
}
