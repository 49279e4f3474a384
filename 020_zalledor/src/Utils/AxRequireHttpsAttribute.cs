/*
 * Enforces HTTPS on controller actions unless the configuration's protocol-matching mode is on or
 * the action receives a true AllowHttpOverride argument. On an insecure connection, GET and HEAD
 * requests are redirected to the same path and query on the secure host URL. Any other method, or
 * any insecure request when Redirect is false, gets an exception carrying 403. Setting
 * filterContext.Result makes ASP.NET Core skip the action and return the redirect.
 */
using ValdeRo.Config;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Runtime.InteropServices;

namespace zalledor.Utils
{
    public class AxRequireHttpsAttribute : ActionFilterAttribute
    {
        public AxRequireHttpsAttribute()
        {
            // Filters with a lower Order value run before this one.
            Order = 16;
            Redirect = true;
        }

        public bool Redirect { get; set; }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // skip https check
            if (AxConfig.Current.MatchProtocolMode)
            {
                base.OnActionExecuting(filterContext);
                return;
            }

            // When the action has no such argument, TryGetValue leaves null, which counts as no
            // override.
            filterContext.ActionArguments.TryGetValue("AllowHttpOverride", out object allowHttpOverride);
            // A non-null override value is cast directly, so the argument must be a bool.
            if (allowHttpOverride == null || (bool)allowHttpOverride == false)
            {
                if (!filterContext.HttpContext.Request.IsSecure(true))
                {
                    string requestMethod = filterContext.HttpContext.Request.Method;
                    // Only safe, body-less methods are redirected, since a redirected POST or PUT
                    // would lose its body.
                    if (!Redirect || (!HttpMethods.IsGet(requestMethod) && !HttpMethods.IsHead(requestMethod)))
                    {
                        throw new ExternalException(
                            "Access forbidden. The requested resource requires an https connection.", 403);
                    }
                    if (Redirect)
                    {
                        var request = filterContext.HttpContext.Request;
                        UriBuilder uriBuilder = new UriBuilder(filterContext.HttpContext.GetCurrentAxShareHostSecureUrl())
                        {
                            Path = request.Path,
                            Query = request.QueryString.ToString(),
                        };
                        filterContext.Result = new Microsoft.AspNetCore.Mvc.RedirectResult(uriBuilder.ToString());
                    }
                }
            }

            base.OnActionExecuting(filterContext);
        }
    }
}
