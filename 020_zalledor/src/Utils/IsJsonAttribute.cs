/*
 * An action filter that marks a request as AJAX by writing an isAjax action argument and request
 * header. Static checks read those marks and otherwise fall back to whether the Accept header
 * lists application/json.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Net.Http.Headers;

namespace zalledor.Utils
{
  public class IsJsonAttribute : ActionFilterAttribute
  {
    public IsJsonAttribute()
    {
        // Run last so that other filters already run. This is different
        // than MVC5 where you could detect AJAX requests in OnActionExecuting().
        // https://github.com/aspnet/Mvc/issues/4992
        Order = 1;
    }

    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      // Both marks are set on every request that reaches an action carrying this attribute.
      filterContext.ActionArguments["isAjax"] = true;
      // Useful if we need to see flag in Controller.
      // https://docs.microsoft.com/en-us/aspnet/core/fundamentals/request-features
      filterContext.HttpContext.Request.Headers["isAjax"] = "true";

      base.OnActionExecuting(filterContext);
    }
    public static readonly MediaTypeHeaderValue ApplicationJson = MediaTypeHeaderValue.Parse("application/json").CopyAsReadOnly();

    /// <summary>
    /// A true isAjax argument decides the result, and a false or missing one falls through to the
    /// Accept check.
    /// </summary>
    public static bool IsAjaxRequest(ActionExecutingContext filterContext)
    {
      filterContext.ActionArguments.TryGetValue("isAjax", out object bIsAjax);
      if(bIsAjax is bool isAjax) 
      {
        if(isAjax) 
        {
            return true;
        }
      }

      return CheckAcceptHeader(filterContext);
    }
    
    public static bool IsAjaxRequest(HttpContext context)
    {
      if (context?.Request?.Headers == null) return false;
      
      // A present isAjax header decides by exact match with "true" and skips the Accept check.
      if (context.Request.Headers.TryGetValue("isAjax", out var bIsAjax))
        return bIsAjax == "true";
        
      return CheckAcceptHeader(context);
    }

    private static bool CheckAcceptHeader(ActionExecutingContext filterContext)
    {
      return CheckAcceptHeader(filterContext.HttpContext);
    }
    
    private static bool CheckAcceptHeader(HttpContext context)
    {
      var typedHeaders = context.Request.GetTypedHeaders();
      IList<MediaTypeHeaderValue> acceptHeaders = typedHeaders.Accept;
      if (acceptHeaders == null) return false;

      return acceptHeaders.Contains(ApplicationJson);
    }
  }
}
