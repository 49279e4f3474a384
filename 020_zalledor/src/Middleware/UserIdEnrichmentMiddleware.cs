/*
 * Tags the current trace activity with the user id, or with the sub-instance id in the second
 * middleware, and opens a logging scope with that id around the rest of the pipeline. Requests
 * without a user or sub-instance pass through untouched.
 */
using System.Diagnostics;
using zalledor.Infrastructure;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace zalledor.Middleware;

public sealed class UserIdEnrichmentMiddleware(RequestDelegate next, ILogger<UserIdEnrichmentMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var user = context.GetCurrentUser();
        if (user is not null)
        {
            Activity.Current?.SetTag("user.id", user.Id);
            var scope = new Dictionary<string, object?>
            {
                ["UserId"] = user.Id
            };

            // The scope stays open until the downstream pipeline finishes, so every log entry
            // written during the request carries UserId. Activity.Current is null when no trace is
            // active, and then the tag is skipped.
            using (logger.BeginScope(scope))
            {
                await next(context);
            }
        }
        else
        {
            await next(context);
        }
    }
}

public sealed class SubInstanceEnrichmentMiddleware(RequestDelegate next, ILogger<SubInstanceEnrichmentMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context, Current current)
    {
        var subInstance = current.SubInstance;
        if (subInstance is not null)
        {
            Activity.Current?.SetTag("subinstance.id", subInstance.Id);
            var scope = new Dictionary<string, object?>
            {
                ["SubInstanceId"] = subInstance.Id
            };

            using (logger.BeginScope(scope))
            {
                await next(context);
            }
        }
        else
        {
            await next(context);
        }
    }
}
