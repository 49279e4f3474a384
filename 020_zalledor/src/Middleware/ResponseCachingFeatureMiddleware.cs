/*
 * Makes response caching key cached entries on every query string parameter by setting the vary
 * list to "*" before the rest of the pipeline runs.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.ResponseCaching;

namespace zalledor.Middleware;

public static class ResponseCachingFeatureMiddlewareExtensions
{
    public static IApplicationBuilder UseResponseCachingFeature(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<ResponseCachingFeatureMiddleware>();
    }
}

public class ResponseCachingFeatureMiddleware
{
    private readonly RequestDelegate _Next;

    public ResponseCachingFeatureMiddleware(RequestDelegate next)
    {
        _Next = next;
    }

    static readonly string[] VaryByAllQueryKeys = ["*"];

    public async Task InvokeAsync(HttpContext context)
    {
        var responseCachingFeature = context.Features.Get<IResponseCachingFeature>();

        // This feature exists only when ASP.NET Core response caching middleware runs earlier in
        // the pipeline; otherwise the request passes through unchanged.
        if (responseCachingFeature != null)
        {
            responseCachingFeature.VaryByQueryKeys = VaryByAllQueryKeys;
        }

        await _Next.Invoke(context);
    }
}
