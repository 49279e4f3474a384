/*
 * Copies a viewer token from the X-Viewer-Token header into a token query parameter for GET
 * requests under /issue/ or /app/issue/. Non-GET requests, other paths, requests that already have
 * a token query value, and requests with a missing or empty header all pass through unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;

namespace zalledor.Middleware;

public class ViewerTokenHeaderToQueryMiddleware
{
    private readonly RequestDelegate _next;

    public const string ViewerTokenHeaderName = "X-Viewer-Token";

    public ViewerTokenHeaderToQueryMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        if (!HttpMethods.IsGet(context.Request.Method))
        {
            await _next(context);
            return;
        }

        var path = context.Request.Path.Value ?? "";
        var isViewerPath = path.StartsWith("/issue/", StringComparison.OrdinalIgnoreCase) ||
                           path.StartsWith("/app/issue/", StringComparison.OrdinalIgnoreCase);

        if (!isViewerPath)
        {
            await _next(context);
            return;
        }

        // An existing token query value takes precedence over the header.
        if (context.Request.Query.ContainsKey("token"))
        {
            await _next(context);
            return;
        }

        if (!context.Request.Headers.TryGetValue(ViewerTokenHeaderName, out StringValues headerToken))
        {
            await _next(context);
            return;
        }

        var token = headerToken.ToString();
        if (string.IsNullOrEmpty(token))
        {
            await _next(context);
            return;
        }

        var currentUri = context.Request.Path + context.Request.QueryString;
        // AddQueryString URL-encodes the token and appends it. For example, "/issue/7?x=1" with
        // header "abc" becomes "/issue/7?x=1&token=abc", and "?x=1&token=abc" is then written back
        // as the query string.
        var updatedUri = QueryHelpers.AddQueryString(currentUri, "token", token);

        // Parse updated query string
        var queryIndex = updatedUri.IndexOf('?');
        if (queryIndex >= 0 && queryIndex + 1 < updatedUri.Length)
        {
            context.Request.QueryString = new QueryString(updatedUri.Substring(queryIndex));
        }
        else
        {
            context.Request.QueryString = QueryString.Empty;
        }

        await _next(context);
    }
}
