/*
 * Middleware that buffers the downstream response for the start page and then rewrites the HTML
 * before sending it. It swaps the response body for a memory stream and lets later middleware
 * write into it. It then reads the text back, restores the real stream and writes the changed
 * page. The changed page adds preview styles, favicons and a script naming the current file.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Quaratia.PreviewServer;

internal class StartPageContentInjectionMiddleware
{
    private readonly RequestDelegate _Next;

    public StartPageContentInjectionMiddleware(RequestDelegate next)
    {
        _Next = next;
    }

    /// <summary>
    /// The page generator parameter is resolved from the request's services on each call rather
    /// than held by the middleware.
    /// </summary>
    [Obfuscation(Exclude = true, Feature = "renaming")]
    public async Task InvokeAsync(HttpContext context, IPrototypeGenerator pageGenerator)
    {
        var response = context.Response;
        var request = context.Request;

        var originalBody = response.Body;
        using MemoryStream responseInterceptor = new();

        // подменяем Stream, в который пишет StaticFileMiddleware
        response.Body = responseInterceptor;

        // Downstream code may set Content-Length for the original file; the injected markup
        // changes the size, so the header is cleared when the response starts.
        context.Response.OnStarting(() =>
        {
            context.Response.ContentLength = null;
            return Task.CompletedTask;
        });

        await _Next.Invoke(context);

        // Rewinds the buffer so the reader sees everything later middleware wrote.
        response.Body.Seek(0, SeekOrigin.Begin);

        using StreamReader reader = new(response.Body);
        var content = await reader.ReadToEndAsync();
        // Restored before writing, so the changed page goes to the client rather than back into
        // the buffer.
        response.Body = originalBody;

        // When downstream wrote nothing, nothing is written to the client.
        if (!string.IsNullOrEmpty(content))
        {
            string modifiedContent = AddPreviewJS(content, pageGenerator.GetCurrentShortFileName());
            await response.WriteAsync(modifiedContent);
        }
    }

    private string AddPreviewJS(string fileText, string fileName)
    {
        if (string.IsNullOrEmpty(fileText))
        {
            return fileText;
        }

        // Overwrite the SourceSansProRegular font with the one Previewfont.css defines, so that Symbols' Variations work.
        fileText = fileText.Replace(
            "<link href='https://fonts.googleapis.com/css?family=Source+Sans+Pro:400,600' rel='stylesheet'>",
            string.Empty,
            System.StringComparison.OrdinalIgnoreCase);

        // Requires both '<head>' and '</head>' to be present with the opening tag first; only the
        // span between them is searched for '<script'.
        var headTagPosition = fileText.IndexOf("<head>", System.StringComparison.OrdinalIgnoreCase);
        var headTagClosingPosition = fileText.IndexOf("</head>", System.StringComparison.OrdinalIgnoreCase);
        var firstScriptTagPositionInHead = fileText.IndexOf("<script", headTagPosition, (headTagClosingPosition - headTagPosition), System.StringComparison.OrdinalIgnoreCase);
        // Example: for '<head><title>x</title><script src=a.js>', the new tags go right before
        // that script, so PREVIEW_INFO is defined before it runs; with no script in head they go
        // before '</head>'.
        var htmlPositionToInject = firstScriptTagPositionInHead != -1 ? firstScriptTagPositionInHead : headTagClosingPosition;

        return fileText.Insert(htmlPositionToInject,
            "<link href='resources/css/previewfonts.css' rel='stylesheet' type='text/css'>\r\n" +
            "<link rel='icon' type='image/svg+xml' href='resources/images/favicon_play.svg' />\r\n" +
            "<link rel='shortcut icon' href='resources/images/favicon_play.ico' />\r\n" +
            "<script type=\"text/javascript\">\r\n" +
            "        PREVIEW_INFO = { fileName : '" + fileName + "' }\r\n" +
            "</script>\r\n");
    }
}
