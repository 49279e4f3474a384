/*
 * Rejects requests from RP clients older than a configured minimum version, read from the
 * User-Agent header, and returns a JSON error object instead of the normal response. It can be
 * added through UseRpVersionCheck or through RpVersionCheckPipeline, whose Configure method calls
 * the same extension.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using Microsoft.Net.Http.Headers;
using ValdeRo.Shared.Models;

namespace zalledor.Middleware;

public static class RpVersionCheckExtensions
{
    public static IApplicationBuilder UseRpVersionCheck(this IApplicationBuilder app)
    {
        return app.UseMiddleware<RpVersionCheckMiddleware>();
    }
}

public class RpVersionCheckPipeline
{
    public void Configure(IApplicationBuilder app)
    {
        app.UseRpVersionCheck();
    }
}

public class RpVersionCheckMiddleware
{
    private readonly RequestDelegate _Next;

    public RpVersionCheckMiddleware(RequestDelegate next)
    {
        _Next = next;
    }

    public async Task InvokeAsync(HttpContext context, IActionResultExecutor<JsonResult> executor)
    {
        // Every condition must hold. A null minimum disables the check, and a missing or
        // unparseable User-Agent lets the request through.
        if (AxConfig.Current.MinimalSupportedRpVersionHeader != null &&
            context.Request.Headers.TryGetValue(HeaderNames.UserAgent, out var userAgent) &&
            AxVersion.TryParseFromUserAgent(userAgent, out var axVersion) &&
            axVersion < AxConfig.Current.MinimalSupportedRpVersionHeader)
        {
            string message =
                "Please upgrade to RP 9 to continue publishing to Quaratia Cloud. Go to www.vendor.example/8-to-9 for more info.";
            var rpResponseObject = new RpResponseObject(false, RpErrorTypes.ValdeRoError, "")
            {
                ErrorType = RpErrorTypes.ValdeRoError,
                message = message,
                errorMessage = message
            };
            
            var result = new JsonResult(rpResponseObject);
            // The result runs through MVC's JSON executor with only an HttpContext. No status code
            // is set on the result, so the error travels in the body.
            await executor.ExecuteAsync(new ActionContext
            {
                HttpContext = context
            }, result);

            return;
        }
        
        await _Next.Invoke(context);
    }
}
