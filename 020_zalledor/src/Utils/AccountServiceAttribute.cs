/*
 * MVC action filters that mark a request by adding entries to ActionArguments and act on those
 * marks later. Marker filters use Order 4 and AccountServiceModeFilter uses Order 5. Lower Order
 * runs first, so the marker is already present when the mode filter looks. In account-service-only
 * mode, actions without the marker are redirected to the URL from SsoId.
 */
using ValdeRo.Config;
using ValdeRo.Shared.Models;
using ValdeRo.Utils;
using zalledor.Models;
using JWT.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace zalledor.Utils
{
  public class AccountServiceAttribute : ActionFilterAttribute
  {
    public AccountServiceAttribute()
    {
      Order = 4;
    }

    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      // An action parameter named IsAccountService receives this value. AccountServiceModeFilter
      // only checks that the key is present.
      filterContext.ActionArguments["IsAccountService"] = true;
      base.OnActionExecuting(filterContext);
    }
  }

  public class AccountServiceModeFilter : ActionFilterAttribute
  {
    public AccountServiceModeFilter()
    {
      Order = 5;
    }
    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      if (AxConfig.Current.AccountServiceOnly)
      {
        filterContext.ActionArguments.TryGetValue("IsAccountService", out object accountService);
        if (accountService == null)
        {
          // Setting Result short-circuits the action. The target URL is built by SsoId from the
          // current request.
          filterContext.Result = new RedirectResult(SsoId.Quaratia.ToUrl(filterContext.HttpContext));
        }
      }
      base.OnActionExecuting(filterContext);
    }
  }
  public class ProxyAccountService : AccountServiceAttribute
  {
    public ProxyAccountService()
    {
      Order = 4;
    }

    /// <summary>
    /// Replaces the base synchronous marker behaviour. When proxying, the request is forwarded and
    /// next() is never called, so neither the action nor the marker runs. Otherwise
    /// OnActionExecuting is invoked to add the marker before next() runs.
    /// </summary>
    public override async Task OnActionExecutionAsync(ActionExecutingContext filterContext, ActionExecutionDelegate next)
    {
      if (filterContext.HttpContext.UseAccountService())
      {
        await RedirectUtil.DoAccountServiceProxy(filterContext.HttpContext);
        // Since next() is not called, MVC uses this Result, and EmptyResult writes no content of
        // its own.
        filterContext.Result = new EmptyResult();
      }
      else
      {
        OnActionExecuting(filterContext);
        await next();
      }
    }
  }

  public class AllowHttpOverrideAttribute : ActionFilterAttribute
  {
    public AllowHttpOverrideAttribute()
    {
      Order = 8;
    }
    public override void OnActionExecuting(ActionExecutingContext filterContext)
    {
      // An action parameter named AllowHttpOverride receives this value.
      filterContext.ActionArguments["AllowHttpOverride"] = true;
      base.OnActionExecuting(filterContext);
    }
  }
}
