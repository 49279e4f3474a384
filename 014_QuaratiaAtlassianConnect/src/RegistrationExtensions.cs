/*
 * Registers the Atlassian Connect services and HTTP clients in the container, then, at app
 * startup, adds request branches for the Jira and Confluence URL prefixes. The same configuration
 * flags decide, in both steps, which product's services and branches exist, so a product left out
 * at registration also gets no branch. The options object bound in AddAtlassianConnect is read
 * again in UseAtlassianConnect for the prefixes. AddPersister picks the storage for installed
 * sites.
 */
using Quaratia.Atlassian.Connect.Client;
using Quaratia.Atlassian.Connect.Internal;
using Quaratia.Atlassian.Connect.Models;
using Quaratia.Atlassian.Connect.Services;
using ValdeRo.Config;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using System;
using System.IO;
using System.Net.Http;
using Quaratia.Atlassian.Connect.Jwt;

namespace Quaratia.Atlassian.Connect
{
    public static class RegistrationExtensions
    {
        public static AtlassianConnectBuilder AddAtlassianConnect(this IServiceCollection services, Action<AtlassianConnectOptions> options)
        {
            var builder = new AtlassianConnectBuilder(services);
            builder.Services.Configure<AtlassianConnectOptions>(options);

            // The flags are read once, while services are registered, so changing them later does
            // not add or remove these registrations.
            if (AxConfig.Current.JiraIntegrationEnabled)
            {
                builder.Services.AddScoped<JiraService>();
                builder.Services.AddSingleton<ConnectDescriptorProvider>();
                builder.Services.AddSingleton<ConnectDescriptorJiraAccessor>();
            }

            if (AxConfig.Current.ConfluenceIntegrationEnabled)
            {
                builder.Services.AddScoped<ConfluenceService>();
                builder.Services.AddSingleton<ConnectDescriptorConfluenceProvider>();
                builder.Services.AddSingleton<ConnectDescriptorConfluenceAccessor>();
            }

            builder.Services.TryAddSingleton<IHttpContextAccessor, HttpContextAccessor>();
            builder.Services.AddHttpContextAccessor();

            builder.Services.AddOptions();

            // Exposes the bound options value directly, so consumers such as ConfluenceService and
            // the CDN client setup below can take AtlassianConnectOptions without going through
            // IOptions.
            builder.Services.AddSingleton(resolver => resolver.GetRequiredService<IOptions<AtlassianConnectOptions>>().Value);
            // The handler is registered here because AddHttpMessageHandler resolves it from the
            // container for each handler pipeline that the client factory builds.
            builder.Services.AddTransient<JwtInHttpClientMessageHandler>();
            builder.Services.AddScoped<ConnectAuthServer>();
            builder.Services.AddScoped<ConnectCDNServer>();
            builder.Services.AddScoped<InstalledInstanceResolver>();

            // Named clients for key lookup and authorization; the key server address can be set in
            // the options. Their names must match what the consuming services request.
            builder.Services.AddHttpClient(Constants.AtlassianCDNServerClient, (IServiceProvider provider, HttpClient client) =>
            {
                // Only a null CDNServerUrl falls back to the constant; any other value, including
                // an empty string, is passed to the Uri constructor as is.
                client.BaseAddress = new Uri(provider.GetRequiredService<AtlassianConnectOptions>().CDNServerUrl ?? Constants.AtlassianCDNServerUrl);
            });
            builder.Services.AddHttpClient(Constants.AtlassianAuthorizationServerClient, (HttpClient client) =>
            {
                client.BaseAddress = new Uri(Constants.AtlassianAuthorizationServerUrl);
            });

            // The typed ConnectClient gets this user agent, and every request it sends passes
            // through the JWT message handler.
            builder.Services.AddHttpClient<ConnectClient>((HttpClient client) =>
                {
                    client.DefaultRequestHeaders.Add(HeaderNames.UserAgent, "quaratia-cloud-atlassian-connect/0.0.1");
                })
                .AddHttpMessageHandler<JwtInHttpClientMessageHandler>();

            return builder;
        }

        public static IApplicationBuilder UseAtlassianConnect(this IApplicationBuilder app)
        {
            // These services are resolved from the root provider during startup, so the prefixes
            // and content path are fixed for the life of the app.
            var environment = app.ApplicationServices.GetRequiredService<IHostEnvironment>();
            var jiraStaticContentPath = Path.Combine(environment.ContentRootPath, "jira-files");

            var options = app.ApplicationServices.GetRequiredService<IOptions<AtlassianConnectOptions>>().Value;

            if (AxConfig.Current.JiraIntegrationEnabled)
            {
                // MapWhen sends a matching request into its own branch, which does not rejoin the
                // main pipeline. StartsWithSegments matches whole segments only, so a prefix of
                // "/jira" matches "/jira/x" but not "/jirax".
                app.MapWhen(context => context.Request.Path.StartsWithSegments(options.Jira.Prefix), builder =>
                {
                    // The branch is built at startup, so the folder must exist then for static
                    // files to be served.
                    if (Directory.Exists(jiraStaticContentPath))
                    {
                        // Enable static content (e.g. images)
                        builder.UseStaticFiles(new StaticFileOptions
                        {
                            FileProvider = new PhysicalFileProvider(jiraStaticContentPath),
                            RequestPath = new PathString(options.Jira.Prefix)
                        });
                    }

                    // Static files come first, so a request for an existing file is answered
                    // before the middleware or routing runs.
                    builder.UseMiddleware<AtlassianConnectJiraMiddleware>();

                    builder.UseRouting();
                    builder.UseEndpoints(endpoints =>
                    {
                        // MapWhen leaves the path unchanged, so this pattern matches the full
                        // path: "/jira/installed" runs action "installed", and "/jira" alone falls
                        // back to Index.
                        endpoints.MapControllerRoute(name: "Jira", pattern: "jira/{action}", defaults: new { controller = "Jira", action = "Index" });
                    });
                });
            }
            if (AxConfig.Current.ConfluenceIntegrationEnabled)
            {
                app.MapWhen(context => context.Request.Path.StartsWithSegments(options.Confluence.Prefix), builder =>
                {
                    // The Confluence branch serves files from the same "jira-files" folder, under
                    // the Confluence prefix.
                    if (Directory.Exists(jiraStaticContentPath))
                    {
                        // Enable static content (e.g. images)
                        builder.UseStaticFiles(new StaticFileOptions
                        {
                            FileProvider = new PhysicalFileProvider(jiraStaticContentPath),
                            RequestPath = new PathString(options.Confluence.Prefix)
                        });
                    }

                    builder.UseMiddleware<AtlassianConnectConfluenceMiddleware>();

                    builder.UseRouting();
                    builder.UseEndpoints(endpoints =>
                    {
                        endpoints.MapControllerRoute(name: "Confluence", pattern: "confluence/{action}", defaults: new { controller = "Confluence", action = "Index" });
                    });
                });
            }
            return app;
        }

        /// <summary>
        /// Registered as scoped, as a persister may use per-request services; the in-memory one
        /// keeps its sites in fields, so it is a singleton that outlives the install request.
        /// </summary>
        public static AtlassianConnectBuilder AddPersister<T>(this AtlassianConnectBuilder builder) where T : IInstalledInstancePersister
        {
            // The type must match exactly, so a subclass of the in-memory persister is still
            // registered as scoped.
            var lifetime = typeof(T) == typeof(InMemoryInstalledInstancePersister) ? ServiceLifetime.Singleton : ServiceLifetime.Scoped;
            // Add appends rather than replaces, so calling AddPersister twice leaves two
            // registrations, and resolving the single service returns the last one.
            builder.Services.Add(new ServiceDescriptor(typeof(IInstalledInstancePersister), typeof(T), lifetime));
            return builder;
        }
    }
}
