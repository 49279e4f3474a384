/*
 * Extension methods that build the preview server's request pipeline: on-demand page generation,
 * start-page content injection, font serving, static file serving and Cache-Control headers. The
 * inline middleware in UseRpResponseCaching also calls RewriteAndStorePageGenerationTime. That
 * strips any time segment from the path, so middleware registered after it sees a plain file path,
 * and the stored segment can be compared later. Cache headers are chosen only for GET requests,
 * and only from the path's file extension.
 */
using Quaratia.Platform;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;
using System;
using System.Linq;

namespace Quaratia.PreviewServer;

internal static class AppBuilderExtensions
{
    /// <summary>
    /// Extensions given a public one-week cache; they are compared case-insensitively with the end
    /// of the request path, so '/img/Logo.PNG' matches '.png'.
    /// </summary>
    public static readonly string[] CachedFileTypes = [".gif", ".png", ".jpg", ".jpeg", ".svg", ".ico", ".woff2", ".woff", ".ttf"];
    /// <summary>
    /// Extensions sent with no-cache and no-store, so edited HTML, scripts and styles are fetched
    /// again on every request.
    /// </summary>
    public static readonly string[] UncachedFileTypes = [".html", ".js", ".css"];


    public static IApplicationBuilder UsePageGeneration(this IApplicationBuilder app, RpFileServerOptions options)
    {
        // The middleware gets these options as a constructor argument; its page generator comes
        // from the service container.
        return app.UseMiddleware<GeneratePageMiddleware>(options);
    }

    public static IApplicationBuilder UsePageContentInjection(this IApplicationBuilder app, string pageName)
    {
        string pagePath = "/" + pageName;
        // StartsWithSegments matches whole segments: for pageName 'start.html', '/start.html' and
        // '/start.html/x' enter the branch but '/start.html.bak' does not. UseWhen rejoins the
        // main pipeline afterwards, so the injection middleware wraps everything registered after
        // it.
        app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments(pagePath),
            builder => { builder.UseMiddleware<StartPageContentInjectionMiddleware>(); });
        return app;
    }


    public static IApplicationBuilder UseWebFonts(this IApplicationBuilder app)
    {
        string[] paths = ["/googlefonts", "/sketchfonts"];
        // MapWhen makes a terminal branch: matching .ttf requests under either prefix never return
        // to the main pipeline.
        app.MapWhen(ctx =>
        {
            var requestPath = ctx.Request.Path;
            return requestPath.HasValue && requestPath.Value.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) &&
                   paths.Any(path => requestPath.StartsWithSegments(path));
        }, builder =>
        {
            var rewriteOptions = new RewriteOptions();

            foreach (string path in paths)
            {
                string p = path.TrimStart('/');
                // Rewrite rules match the path without its leading slash, so
                // '/googlefonts/Roboto.ttf' becomes 'Roboto.ttf', which the static files below
                // look up in the application fonts folder; true stops further rules.
                rewriteOptions.AddRewrite("^" + p + "/(.*)", "$1", true);
            }

            builder.UseRewriter(rewriteOptions);
            builder.UseStaticFiles(new StaticFileOptions()
            {
                FileProvider = new PhysicalFileProvider(AxPlatform.ApplicationFiles.ApplicationFonts)
            });
        });
        return app;
    }

    public static IApplicationBuilder UseRpFileServer(this IApplicationBuilder app, RpFileServerOptions options)
    {
        var fileServerOptions = new FileServerOptions
        {
            EnableDefaultFiles = true,
            EnableDirectoryBrowsing = false,
            FileProvider = new PhysicalFileProvider(options.Directory.FullName)
        };
        // Appended after the built-in default names, so '/' serves the start page only when no
        // default or index file is present.
        fileServerOptions.DefaultFilesOptions.DefaultFileNames.Add(options.StartPage);
        return app.UseFileServer(fileServerOptions);
    }

    public static IApplicationBuilder UseRpResponseCaching(this IApplicationBuilder app)
    {
        app.UseResponseCaching();
        return app.Use(async (context, next) =>
        {
            // Runs first in this middleware so the cache checks below and all later middleware see
            // the path with its time segment removed.
            context.RewriteAndStorePageGenerationTime();

            var request = context.Request;

            if (RequestIsCandidateForCaching(request))
            {
                // Set before next() because headers can no longer change once the response has
                // started.
                context.Response.GetTypedHeaders().CacheControl = CacheControlForRequest(request);
            }

            await next();
        });
    }

    /// <summary>
    /// Example: '/app.js' yields no-cache and no-store, '/fonts/a.woff2' a public seven-day
    /// max-age, and '/data.json' the fallback of no-store with max-age 0.
    /// </summary>
    private static CacheControlHeaderValue CacheControlForRequest(HttpRequest request)
    {
        var requestPath = request.Path.Value;

        if (DoNotCacheRequestPath(requestPath))
        {
            return UncachedControlHeader;
        }
        else if (CacheRequestPath(requestPath))
        {
            return CachedControlHeader;
        }
        else
        {
            return DefaultCacheControlHeader;
        }
    }

    private static bool RequestIsCandidateForCaching(HttpRequest request)
    {
        var requestPath = request.Path;

        return HttpMethods.IsGet(request.Method) && requestPath.HasValue;
    }

    private static bool DoNotCacheRequestPath(string requestPath)
    {
        return UncachedFileTypes.Any(type =>
            requestPath.EndsWith(type, StringComparison.OrdinalIgnoreCase));
    }

    private static bool CacheRequestPath(string requestPath)
    {
        return CachedFileTypes.Any(type =>
            requestPath.EndsWith(type, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each read builds a new header object, so responses never share one instance; 60*60*24*7 is
    /// 604800 seconds.
    /// </summary>
    private static CacheControlHeaderValue CachedControlHeader => new()
    {
        Public = true, MaxAge = TimeSpan.FromSeconds(60 * 60 * 24 * 7)
    };

    private static CacheControlHeaderValue UncachedControlHeader => new()
    {
        NoCache = true, NoStore = true
    };

    private static CacheControlHeaderValue DefaultCacheControlHeader => new()
    {
        NoStore = true, MaxAge = TimeSpan.FromSeconds(0)
    };
}
