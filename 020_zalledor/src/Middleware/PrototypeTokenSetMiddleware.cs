/*
 * Serves GET /proto/tokenset as its own small pipeline. Given non-empty protourl, sk and at query
 * values, it stores a viewer auth token and redirects to protourl. The middleware never calls the
 * next delegate, so a request that fails the checks ends with an empty response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using zalledor.Authentication;

namespace zalledor.Middleware;

public static class PrototypeTokenSetMiddlewareExtensions
{
    public static IEndpointConventionBuilder MapPrototypeTokenSet(this IEndpointRouteBuilder endpoints)
    {
        RequestDelegate pipeline = endpoints.CreateApplicationBuilder()
            .UseMiddleware<PrototypeTokenSetMiddleware>()
            .Build();
        
        return endpoints.MapGet("/proto/tokenset", pipeline);
    }
}

public class PrototypeTokenSetMiddleware
{
    private readonly RequestDelegate _Next;

    public PrototypeTokenSetMiddleware(RequestDelegate next)
    {
        _Next = next;
    }

    public Task InvokeAsync(HttpContext httpContext)
    {
        var redirectUrl = httpContext.Request.Query["protourl"];
        var sk = httpContext.Request.Query["sk"];
        var at = httpContext.Request.Query["at"];
        
        if(!string.IsNullOrEmpty(redirectUrl) && IsLocalUrl(redirectUrl.ToString()) && !string.IsNullOrEmpty(sk) && !string.IsNullOrEmpty(at))
        {
            ViewerAuthentication.SetViewerAuthToken(httpContext.Response, sk, at, false);
            httpContext.Response.Redirect(redirectUrl);
        }
        
        return Task.CompletedTask;
    }

    private static bool IsLocalUrl(string url)
    {
        // Accepts only site-relative paths: "/app" passes, while "//host/x" and "/\host" are
        // rejected because browsers can treat them as links to another host.
        return url.StartsWith('/') && !url.StartsWith("//") && !url.StartsWith("/\\");
    }
}
