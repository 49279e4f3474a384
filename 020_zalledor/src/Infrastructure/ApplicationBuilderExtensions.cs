/*
 * Extension methods that build the request pipeline: static files with cache headers, an SPA
 * branch that ends in a controller fallback, and security headers built around a Content Security
 * Policy. Files under /compiled-wasm get a one-year immutable cache. Other static files get a
 * ten-minute must-revalidate cache, but only in production. The strict and embed setups share
 * ConfigureSharedCsp and add the Vite dev server origin in development. They differ in framing:
 * strict denies it, embed allows any site. Both skip the CSP entirely when ON_PREM is set.
 */
using Joonasw.AspNetCore.SecurityHeaders;
using Joonasw.AspNetCore.SecurityHeaders.Csp.Builder;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System;
using System.IO;
using zalledor.Authentication;
using ValdeRo.Constants;
using zalledor.Middleware;
using Vite.AspNetCore;


namespace zalledor.Infrastructure
{
    public static class ApplicationBuilderExtensions {

        /// <summary>
        /// Registers two static file middlewares in order, with the wasm branch first, so a wasm
        /// file it finds is served with the immutable header before the general middleware runs.
        /// </summary>
        public static IApplicationBuilder UseCachedStaticFiles(this IApplicationBuilder builder, IWebHostEnvironment env) {
            var wasmPath = new PathString("/compiled-wasm");
            builder
                .UseWhen(context => context.Request.Path.StartsWithSegments(wasmPath), app => {
                    app.UseStaticFiles(new StaticFileOptions() {
                        OnPrepareResponse = ctx => {
                            ctx.Context.Response.GetTypedHeaders().CacheControl =
                                CacheControlImmutableHeader();
                        }
                    });
                });

            builder
                .UseStaticFiles(new StaticFileOptions() {
                    OnPrepareResponse = ctx => {
                        if (env.IsProduction()) {
                            ctx.Context.Response.GetTypedHeaders().CacheControl =
                                CacheControlProductionHeader();
                        }
                        // It is not in prod, use default one
                    }
                });

            return builder;
        }

        /// <summary>
        /// Every request under /{prefix} goes through the HTTPS redirection middleware and then
        /// gets static files with the immutable header. StartsWithSegments compares whole segments,
        /// so with the prefix "app", /app/main.js matches but /apps/main.js does not.
        /// </summary>
        public static IApplicationBuilder UseSpaStaticFiles(this IApplicationBuilder builder, string prefix) {
            var path = new PathString($"/{prefix}");
            builder
                .UseWhen(context => context.Request.Path.StartsWithSegments(path), app => {
                    app.UseMiddleware<AxHttpsRedirectionMiddleware>();

                    // Builds and formats the header once, when the pipeline is built, and reuses
                    // the same string for every response.
                    var cacheControlHeaderValueImmutableString = CacheControlImmutableHeader().ToString();
                    app.UseStaticFiles(new StaticFileOptions() {
                        OnPrepareResponse = ctx => {
                            ctx.Context.Response.Headers.CacheControl = cacheControlHeaderValueImmutableString;
                        }
                    });
                });

            return builder;
        }

        /// <summary>
        /// MapWhen, unlike UseWhen, never rejoins the main pipeline, so every request under
        /// /{prefix} ends in this branch. It passes through the dev server (development only), then
        /// the two headers, and finally the Index action of ClientApp for any route not otherwise
        /// matched.
        /// </summary>
        public static IApplicationBuilder UseSpaServer(this IApplicationBuilder builder, string prefix) {
            var env = builder.ApplicationServices.GetRequiredService<IWebHostEnvironment>();
            PathString path = new PathString($"/{prefix}");
            builder
                .MapWhen(context => context.Request.Path.StartsWithSegments(path), app => {
                    // UseRouting inside the branch is what lets UseEndpoints below map the
                    // fallback within this branch.
                    app.UseRouting();
                    if (env.IsDevelopment()) {
                        // WebSockets are enabled ahead of the Vite development server middleware,
                        // and both are added only in development.
                        app.UseWebSockets();
                        app.UseViteDevelopmentServer(true);
                    }

                    app
                        .Use(next => context => {
                            // Better to keep this simple and avoid dependencies
                            context.Response.Headers[HeaderNames.XPermittedCrossDomainPolicies] = "none";
                            context.Response.Headers[HeaderNames.CrossOriginResourcePolicy] = "same-origin";
                            return next(context);
                        })
                        .UseEndpoints(endpoints => {
                            endpoints.MapFallbackToController("Index", "ClientApp");
                        });
                });

            return builder;
        }

        /// <summary>
        /// Produces "public, max-age=31536000, immutable", since 365 days is 31,536,000 seconds.
        /// Each call returns a new instance, so one caller's changes can't leak to another.
        /// </summary>
        static CacheControlHeaderValue CacheControlImmutableHeader() {
            var cacheControlHeaderValue = new CacheControlHeaderValue() {
                Public = true,
                MaxAge = TimeSpan.FromDays(365)
            };
            cacheControlHeaderValue.Extensions.Add(new NameValueHeaderValue("immutable"));
            return cacheControlHeaderValue;
        }

        /// <summary>
        /// Produces "must-revalidate, max-age=600": a browser may reuse a response for 600 seconds
        /// and must check with the server after that.
        /// </summary>
        static CacheControlHeaderValue CacheControlProductionHeader() {
            var cacheControlHeaderValue = new CacheControlHeaderValue() {
                MustRevalidate = true,
                MaxAge = TimeSpan.FromMinutes(10)
            };
            return cacheControlHeaderValue;
        }

        /// <summary>
        /// X-Frame-Options DENY is sent in every mode, including on-prem, while the CSP is added
        /// only when ON_PREM is off.
        /// </summary>
        public static IApplicationBuilder UseAppSecurityHeaders(this IApplicationBuilder builder) {
            builder.UseXFrameOptions(new XFrameOptionsOptions(XFrameOptionsOptions.XFrameOptionsValues.Deny, null));

            if (!ValdeRo.Config.AxConfig.ON_PREM) {
                builder.UseStrictCsp();
            }

            return builder;
        }

        /// <summary>
        /// Sends no X-Frame-Options, so framing is governed by the CSP alone, and on-prem this
        /// method adds no headers at all.
        /// </summary>
        public static IApplicationBuilder UseEmbedAppSecurityHeaders(this IApplicationBuilder builder) {
            if (!ValdeRo.Config.AxConfig.ON_PREM) {
                builder.UseEmbedCsp();
            }

            return builder;
        }


        //--------------------------------------- PRIVATE -----------------------------------------------

        static IApplicationBuilder UseStrictCsp(this IApplicationBuilder builder) {
            // In development the Vite origin is added before the shared rules, and that step also
            // opens connections to any host.
            var env = builder.ApplicationServices.GetRequiredService<IWebHostEnvironment>();
            var provider = builder.ApplicationServices.GetRequiredService<IServiceProvider>();
            return builder.UseCsp(csp => {
                if (env.IsDevelopment()) {
                    var viteServer = provider.GetRequiredService<IViteDevServerStatus>();
                    csp.ConfigureViteDevServerCsp(viteServer.ServerUrl);
                }
                csp.ConfigureSharedCsp();
                // Sets frame-ancestors to none, which matches the X-Frame-Options DENY sent
                // alongside it.
                csp.AllowFraming.FromNowhere();
            });
        }

        static IApplicationBuilder UseEmbedCsp(this IApplicationBuilder builder) {
            var env = builder.ApplicationServices.GetRequiredService<IWebHostEnvironment>();
            var provider = builder.ApplicationServices.GetRequiredService<IServiceProvider>();
            return builder.UseCsp(csp => {
                if (env.IsDevelopment()) {
                    var viteServer = provider.GetRequiredService<IViteDevServerStatus>();
                    csp.ConfigureViteDevServerCsp(viteServer.ServerUrl);
                }
                csp.ConfigureSharedCsp();
                // Lets any site embed the page, and this is the only line that differs from
                // UseStrictCsp.
                csp.AllowFraming.FromAnywhere();
            });
        }

        /// <summary>
        /// Each From or To call adds one source to that directive's list. Optional configuration
        /// values are added only when non-empty, so an unset URL just leaves its source out.
        /// Directives set here are default, connect, script, style, font, frame, image, base-uri
        /// and plugin.
        /// </summary>
        static CspBuilder ConfigureSharedCsp(this CspBuilder csp) {
            // Default
            csp
                .ByDefaultAllow.FromSelf();

            // AxShare WS connection, MiniProfiling and performance testing
            var allowConnections = csp.AllowConnections;
            allowConnections.ToSelf();

            if (!string.IsNullOrEmpty(ValdeRo.Config.AxConfig.Current.SubInstanceTopLevelDomain)) {
                // The leading "*" makes the configured domain a wildcard host: a value of
                // ".example.net" becomes "*.example.net".
                allowConnections.To($"*{ValdeRo.Config.AxConfig.Current.SubInstanceTopLevelDomain}");
            }

            if (!string.IsNullOrEmpty(ValdeRo.Config.AxConfig.Current.AccountServiceSecureUrl)) {
                allowConnections.To(ValdeRo.Config.AxConfig.Current.AccountServiceSecureUrl);
            }

            if (!ValdeRo.Config.AxConfig.ON_PREM) {
                csp.AllowConnections.To("*.sentry.io");
            }

            // Scripts
            csp
                .AllowScripts.WithStrictDynamic().From("'wasm-unsafe-eval'").AddNonce();

            if (!string.IsNullOrEmpty(ValdeRo.Config.AxConfig.Current.AccountServiceSecureUrl)) {
                // Adding the account service to default-src covers it for every directive not set
                // explicitly here.
                csp
                    .ByDefaultAllow.From(
                        ValdeRo.Config.AxConfig.Current.AccountServiceSecureUrl);
            }

            if (!ValdeRo.Config.AxConfig.ON_PREM) {
                // Google Fonts
                csp.AllowConnections
                    .To("https://fonts.googleapis.com")
                    .To("https://fonts.gstatic.com");

                csp.AllowStyles
                    .From("https://fonts.googleapis.com");

                csp.AllowFonts
                    .From("https://fonts.gstatic.com");
            }

            // Tailwind CSS (Variables and Localizations only for now)
            csp.AllowStyles
                .FromSelf()
                .AllowUnsafeInline();


            // Static Resources
            string clientStaticCacheUrl = ValdeRo.Config.AxConfig.Current.ClientStaticResourcesCacheUrl;
            // This origin serves scripts, styles and images, but not fonts.
            if (!string.IsNullOrEmpty(clientStaticCacheUrl)) {
                csp.AllowScripts.From(clientStaticCacheUrl);
                csp.AllowStyles.From(clientStaticCacheUrl);
                csp.AllowImages.From(clientStaticCacheUrl);
            }

            // Fonts
            csp
                .AllowFonts.FromSelf();

            // Frames
            csp
                .AllowFrames.FromAnywhere();
            
            // Images (data: blob: for image ticket link)
            // SVG data-uri
            csp
                .AllowImages.DataScheme().From("blob:").FromSelf().FromAnywhere();

            // Project Thumbnails
            if (!string.IsNullOrEmpty(ValdeRo.Config.AxConfig.Current.AccountServiceSecureUrl)) {
                csp
                    .AllowImages.From(ValdeRo.Config.AxConfig.Current.AccountServiceSecureUrl);
            }

            // Static content
            var staticContentOrigin = ValdeRo.Config.AxConfig.Current.GetStaticContentUrl();
            if (!string.IsNullOrEmpty(staticContentOrigin)) {
                string httpsUrl = staticContentOrigin.Replace("http://", "https://");
                csp
                    .AllowImages.From(httpsUrl);
            }

            // PostHog CSS
            if (!string.IsNullOrEmpty(ValdeRo.Config.AxConfig.Current.PostHogApiHost)) {
                csp
                    .AllowStyles.From(ValdeRo.Config.AxConfig.Current.PostHogApiHost);
            }

            csp
                .AllowImages.From("https://cdn-images.example");

            // Allow prototypes to run Recrod In/RecordOut events
            if (!string.IsNullOrEmpty(ValdeRo.Config.AxConfig.Current.AxSitesFramedPrototypeDomain)) {
                csp
                    .AllowFrames.From($"https://*{ValdeRo.Config.AxConfig.Current.AxSitesFramedPrototypeDomain}");
                csp
                    .AllowImages.From($"https://*{ValdeRo.Config.AxConfig.Current.AxSitesFramedPrototypeDomain}");
            }

            // Limits base-uri to self, so a base tag can't send relative URLs to another origin.
            csp
                .AllowBaseUri.FromSelf();

            // object-src none blocks plugin content such as object and embed elements.
            csp
                .AllowPlugins.FromNowhere();

            return csp;
        }

        /// <summary>
        /// Adds the dev server origin to scripts, styles, images and fonts. It runs before
        /// ConfigureSharedCsp in both strict and embed setups.
        /// </summary>
        static CspBuilder ConfigureViteDevServerCsp(this CspBuilder csp, string viteDevServerUrl) {
            // In dev the middleware redirects variations to localhost so api endpoints are breaking
            csp.AllowConnections.ToAnywhere();
            csp.AllowScripts.From(viteDevServerUrl);
            csp.AllowStyles.From(viteDevServerUrl);
            csp.AllowImages.From(viteDevServerUrl);
            csp.AllowFonts.From(viteDevServerUrl);
            return csp;
        }

    }
}
