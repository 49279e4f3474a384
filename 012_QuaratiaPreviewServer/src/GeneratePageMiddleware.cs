/*
 * Middleware that handles .html requests naming a page the generator accepts by regenerating that
 * page into the served directory. It then may redirect to a URL carrying the file's new write-time
 * segment, which ends the request. Otherwise, or for any other request, it passes on to the next
 * middleware.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using System;
using System.Reflection;
using System.Threading.Tasks;

namespace Quaratia.PreviewServer;

internal class GeneratePageMiddleware
{
    private readonly RequestDelegate _Next;
    private readonly IPrototypeGenerator _PageGenerator;
    private readonly PhysicalFileProvider _Provider;

    public GeneratePageMiddleware(RequestDelegate next, RpFileServerOptions options, IPrototypeGenerator pageGenerator)
    {
        _Next = next;
        _PageGenerator = pageGenerator;
        // Used only to map the request path to a physical file path under the served directory.
        _Provider = new PhysicalFileProvider(options.Directory.FullName);
    }

    [Obfuscation(Exclude = true, Feature = "renaming")]
    public async Task InvokeAsync(HttpContext context)
    {
        var requestPath = context.Request.Path;

        if (TryParsePageName(requestPath, out var pageName) && _PageGenerator.IsValidPrototypePage(pageName))
        {
            var filePath = _Provider.GetFileInfo(requestPath.Value).PhysicalPath;
            // Generation must finish before the redirect check, because that check reads the new
            // file's last write time.
            await _PageGenerator.GeneratePage(pageName, filePath);

            if (context.WillRedirectForValidPageGenerationTime(filePath))
            {
                return;
            }
        }

        await _Next.Invoke(context);
    }

    private static bool TryParsePageName(PathString requestPath, out string pageName)
    {
        pageName = null;

        var hasPathValue = requestPath.HasValue;

        if (hasPathValue &&
            requestPath.Value.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
        {
            // параметры запроса отрезаются в PathString
            string sub = requestPath.Value.Substring(1); // 'name.html'
            // Example: '/Start.HTML' gives sub 'Start.HTML', index 5 and page name 'Start'; a
            // nested path such as '/a/b.html' yields 'a/b'.
            int length = sub.IndexOf(".html", StringComparison.OrdinalIgnoreCase);
            pageName = sub.Substring(0, length);
            return true;
        }

        return false;
    }
}
