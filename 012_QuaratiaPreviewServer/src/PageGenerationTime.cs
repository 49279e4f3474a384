/*
 * Ties HTML, script and style URLs to the last write time of the generated page through a
 * '/hh.mm.ss/' path segment. RewriteAndStorePageGenerationTime removes that segment from incoming
 * GET paths and saves it in HttpContext.Items. WillRedirectForValidPageGenerationTime later
 * compares the saved segment with the page file's current write time and redirects when they
 * differ, so the rewrite must run earlier in the same request.
 */
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Text.RegularExpressions;
using Quaratia.Core;

namespace Quaratia.PreviewServer;

internal static class PageGenerationTime
{
    private const string ItemsKey = "RequestedPageGenTime";

    public static void RewriteAndStorePageGenerationTime(this HttpContext context)
    {
        var request = context.Request;

        if (!HttpMethods.IsGet(request.Method) || !request.Path.HasValue)
        {
            return;
        }

        string path = request.Path;
        // Takes the first segment shaped like '/dd.dd.dd/' anywhere in the path; Match.Value is
        // empty when there is none.
        string genTime = Regex.Match(path, @"/\d{2}\.\d{2}\.\d{2}/").Value;

        context.Items[ItemsKey] = genTime;

        // модифицируем путь для StaticFileMiddleware
        // по-умолчанию gentime заменяется пустой строкой
        if (!genTime.IsNullOrEmpty())
        {
            // Example: '/14.05.09/start.html' becomes '/start.html', and '/14.05.09/' is stored.
            request.Path = path.ReplaceFirst(genTime, "/");
        }
    }

    public static bool WillRedirectForValidPageGenerationTime(this HttpContext context,
        string physicalHtmlFilePathForPage)
    {
        var request = context.Request;

        if (!IsCandidateForRedirection(request))
        {
            return false;
        }

        string genTime = GetGenerationTimePrefixForPath(physicalHtmlFilePathForPage);

        var ogTime = context.Items.ContainsKey(ItemsKey)
            ? context.Items[ItemsKey] as string 
            : string.Empty;

        // Example: with the file written at 14:05:09, a request for '/start.html' with no stored
        // segment is redirected to '/14.05.09/start.html' plus its query string; that request then
        // carries a matching segment and is not redirected again.
        if(string.IsNullOrEmpty(ogTime) || ogTime != genTime)
        {
            var redirectUri = $"{request.PathBase}{genTime}{request.Path.Value[1..]}";
            context.Response.Redirect(Uri.EscapeUriString(redirectUri) + request.QueryString.ToUriComponent());

            return true;
        }

        return false;
    }

    private static bool IsCandidateForRedirection(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method) || !request.Path.HasValue)
        {
            return false;
        }
        var path = request.Path.Value;
        // Plain substring tests, so any path containing '.htm', '.js' or '.css' anywhere
        // qualifies.
        return path.Contains(".htm") || path.Contains(".js") || path.Contains(".css");

    }

    private static string GetGenerationTimePrefixForPath(string path)
    {
        var lastWriteTime = File.GetLastWriteTime(path);
        // Uses only the local hour, minute and second, two digits each.
        return $"/{lastWriteTime.Hour:00}.{lastWriteTime.Minute:00}.{lastWriteTime.Second:00}/";
    }
}
