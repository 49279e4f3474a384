using System.Text;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using StackExchange.Profiling;

namespace zalledor.Middleware;

public class MiniProfilerIncludesMiddleware
{
    private readonly RequestDelegate _Next;
    private readonly RenderOptions _Options;

    public MiniProfilerIncludesMiddleware(RequestDelegate next, RenderOptions options)
    {
        _Next = next;
        _Options = options;
    }

    /// <summary>
    /// Answers only paths under the /mini-profiler-includes segment and never calls the rest of the
    /// pipeline for them. "/mini-profiler-includes/x" matches, but "/mini-profiler-includesx" does
    /// not.
    /// </summary>
    public async Task InvokeAsync(HttpContext context)
    {
        // If this is the route for our includes and html/js/css content
        if (context.Request.Path.StartsWithSegments("/mini-profiler-includes"))
        {
            // Render the includes needed for this request and content type:
            context.Response.ContentType = "text/html";
            var content = MiniProfiler.Current.RenderIncludes(context, _Options);

            // With nothing to render, the response ends with the content type set and an empty
            // body.
            if (string.IsNullOrEmpty(content.Value)) return;
            
            await context.Response.BodyWriter.WriteAsync(Encoding.UTF8.GetBytes(content.Value));
        }
        else
        {
            await _Next.Invoke(context);
        }
    }
}
