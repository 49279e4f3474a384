/*
 * Sets up the web host in three stages. The constructor loads the static AxConfig, writes any
 * missing required settings and picks the storage backend. ConfigureServices then registers HTTP
 * clients, caches, MVC, CORS, host filtering and optional integrations from that configuration,
 * which must already be loaded because nearly every branch reads AxConfig.ON_PREM or
 * AxConfig.Current flags. Configure builds the request pipeline: shared middleware first, then
 * terminal branches for failed configuration, setup or database upgrade, then the main endpoints,
 * and finally routing passes that run only when no earlier endpoint matched. The public static
 * helpers for settings, database version checks and storage selection read only AxConfig state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;
using ValdeRo.Admin;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using Quaratia.Atlassian.Connect;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Profiling;
using Quaratia.DataProtection;
using zalledor.Extensions;
using zalledor.Hubs;
using zalledor.Infrastructure;
using zalledor.Infrastructure.Aws;
using ValdeRo.Shared;
using zalledor.Infrastructure.Profiling;
using zalledor.Middleware;
using zalledor.Models;
using OpenTelemetry.Logs;
using zalledor.Routing;
using zalledor.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HostFiltering;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using SixLabors.ImageSharp;
using StackExchange.Redis;
using Vite.AspNetCore;
using ZiggyCreatures.Caching.Fusion;
using ZiggyCreatures.Caching.Fusion.Backplane.StackExchangeRedis;
using ZiggyCreatures.Caching.Fusion.Serialization.SystemTextJson;
using JsonSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;
using MessagePack;
using Microsoft.AspNetCore.Cors;
using Polly;
using OpenSearch.Client;
using Joonasw.AspNetCore.SecurityHeaders;
using Amazon.XRay.Recorder.Handlers.System.Net;
using LocalStack.Client.Extensions;
using HostEnvironmentEnvExtensions = Microsoft.Extensions.Hosting.HostEnvironmentEnvExtensions;

namespace zalledor.Core
{
    /// <summary>
    /// Holds the environment and configuration handed in by the host. Its constructor performs
    /// process-wide static initialization, so creating a second instance repeats that work.
    /// </summary>
    public class Startup
    {
        public IWebHostEnvironment HostingEnvironment { get; }
        public IConfiguration Configuration { get; }
        /// <summary>
        /// Path segment under which the SPA's static files and its dev-server proxy are mounted in
        /// Configure. In production the Vite base "/app/" set in ConfigureServices matches it.
        /// </summary>
        public const string FrontEndPrefix = "app";
        /// <summary>
        /// Name of the main CORS policy. ConfigureServices defines it differently per environment,
        /// and both CorsGateAttribute and the pipeline's UseCors refer to it by this name.
        /// </summary>
        public const string CorsPolicyName = "axshare";
        /// <summary>
        /// Separate policy for /fonts that allows any origin, header and method without
        /// credentials, so anonymous cross-origin font fetches succeed. Configure applies it only
        /// to paths under /fonts.
        /// </summary>
        private const string FontsCorsPolicy = "axshare-fonts";

        /// <summary>
        /// Steps run in this order: logging, configuration, writing any missing required settings
        /// (which may reload configuration and run ReInitApp), storage selection from the final
        /// configuration, then the HTTP and middleware statics.
        /// </summary>
        public Startup(IWebHostEnvironment env, IConfiguration config)
        {
            HostingEnvironment = env;
            Configuration = config;

            Log.Initialize("zalledor");
            // Loads the static AxConfig.Current from the host configuration. SetRequiredSettings
            // below reads its RequiredSettingsMissing flag, and every later step reads its values.
            AxConfig.Init(config);
            // Startup.cs is always initialized by Main in the MVC project.
            // Set the static RequiredSettingsMissing based on the data in this project's appsettings.
            // Note that RequiredSettingsMissing is initialized in the AxShare.Config project, where there is no customsettings.json.
            bool settingsFileChanged = SetRequiredSettings(env.ContentRootPath);
            // When a settings file was written, ReInitApp re-reads AxConfig, rebuilds storage and
            // runs the database version check. Storage is then initialized once more below from
            // that same configuration.
            if (settingsFileChanged)
            {
                // The file was written after config was built: read it now rather than when its
                // watcher fires, since storage below needs the new values.
                (config as IConfigurationRoot)?.Reload();
                ReInitApp(config);
            }

            // Picks File, S3, Db or InMemory storage from AxStorageType. An unsupported type
            // throws NotImplementedException here, so construction fails.
            AxStorage.Init(GetStorageProvider());

            // Raises the per-endpoint outgoing connection limit managed by ServicePointManager to
            // 32767.
            ServicePointManager.DefaultConnectionLimit = 32767;
            // Hands the hosting environment to RequestMiddleware's static state before Configure
            // adds that middleware to the pipeline.
            RequestMiddleware.Initialize(env);
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddLocalStack(Configuration);
            // Every request from this client carries the internal User-Agent. Transient failures,
            // as classified by Polly's transient policy (5xx, 408 or HttpRequestException), are
            // retried 3 times 500 ms apart. One call can therefore make up to 4 attempts, with 1.5
            // s of waiting between them.
            services
                .AddHttpClient("")
                .ConfigureHttpClient(c => c.DefaultRequestHeaders.Add("User-Agent", AxConfig.Current.InternalUserAgent))
                .AddTransientHttpErrorPolicy(p => p.WaitAndRetryAsync(3, _ => TimeSpan.FromMilliseconds(500)))
                .ConfigurePrimaryHttpMessageHandler(getHttpMessageHandler);
    
            // Named client for quick calls that also carry the security token header.
            // HttpClient.Timeout of 200 ms bounds the whole send, including the handler chain.
            // That means the single retry and its 100 ms wait must fit inside the same 200 ms.
            services
                .AddHttpClient("Security Token - Fast Timeout")
                .ConfigureHttpClient(c =>
                {
                    c.DefaultRequestHeaders.Add("User-Agent", AxConfig.Current.InternalUserAgent);
                    c.DefaultRequestHeaders.Add(HeaderNames.Axshare_Security_Token, AxConfig.Current.SecurityToken);
                    c.Timeout = TimeSpan.FromMilliseconds(200);
                })
                .AddTransientHttpErrorPolicy(p => p.WaitAndRetryAsync(1, _ => TimeSpan.FromMilliseconds(100)))
                .ConfigurePrimaryHttpMessageHandler(getHttpMessageHandler);

            services.AddHttpContextAccessor();
            services.AddQuaratiaCloudServices();
            services.AddQuaratiaCloudHostedServices();
            services.AddQuaratiaCloudOptions(Configuration);

            // Binds the whole configuration root onto CloudConfig, so its properties map to
            // top-level configuration keys.
            services.Configure<CloudConfig>(Configuration);

            services.AddPushNotifications();
            services.AddRedisCache();
            services.AddSearchServices(Configuration);
            services.AddAiServices(Configuration);

            services.AddRouting(options => options.LowercaseUrls = true);
            services.AddResponseCaching();
            services.AddMemoryCache();
            // FusionCache always has an in-memory layer. When a Redis connection string is set, it
            // adds a JSON-serialized Redis distributed layer and a Redis backplane, so entries and
            // evictions are shared across instances. Without one, each instance caches on its own.
            var fusionCacheBuilder = services.AddFusionCache();
            if (!string.IsNullOrEmpty(AxConfig.Current.RedisConnectionString))
            {
                fusionCacheBuilder.WithSerializer(new FusionCacheSystemTextJsonSerializer())
                    .WithDistributedCache(
                        new RedisCache(new RedisCacheOptions { Configuration = AxConfig.Current.RedisConnectionString }))
                    .WithBackplane(new RedisBackplane(new RedisBackplaneOptions { Configuration = AxConfig.Current.RedisConnectionString }));
            }

            // Profiling is registered everywhere but switched off on-prem in production.
            // getHttpMessageHandler reads the resulting ProfilingOptions.Enabled to decide whether
            // outgoing calls are traced.
            services.AddQuaratiaCloudProfiling(Configuration, options =>
            {
                if (HostingEnvironment.IsProduction() && AxConfig.ON_PREM)
                {
                    options.Enabled = false;
                }
            });
            services.AddQuaratiaDataProtection(HostingEnvironment.IsTesting());

            services.AddControllersWithViews(options =>
            {
                options.MaxModelBindingCollectionSize = 100000; // was previously default of 1024, but some prototypes have more than that.
                options.CacheProfiles.Add(CacheProfiles.NoCache.Key, CacheProfiles.NoCache.Value);
                // Each Insert(0) puts its provider at the front. After both lines,
                // DbEntityBinderProvider is consulted first, then NhModelBinderProvider, then the
                // framework's built-in providers.
                options.ModelBinderProviders.Insert(0, new NhModelBinderProvider());
                options.ModelBinderProviders.Insert(0, new DbEntityBinderProvider());
                // Only in cloud account-service-only mode does every MVC action also pass through
                // AccountServiceModeFilter.
                if (!AxConfig.ON_PREM && AxConfig.Current.AccountServiceOnly)
                {
                    options.Filters.Add(new AccountServiceModeFilter());
                }
                // These global filters run for every MVC action. CorsGateAttribute is given the
                // main policy name and takes the expected origin from the request's secure host
                // URL.
                options.Filters.Add(new AxRequireHttpsAttribute());
                options.Filters.Add(new ReadOnlyModeCheckAttribute());
                options.Filters.Add(new CorsGateAttribute(new CorsGateAttributeOptions
                {
                    CorsPolicyName = CorsPolicyName,
                    GetOrigin = ctx => HostUrlFunctions.GetCurrentAxShareHostSecureUrl(ctx)
                }));
                // bool.TryParse accepts only "true" or "false", ignoring case. A missing or
                // unparsable DisableViews value leaves view results enabled.
                if (bool.TryParse(Configuration["DisableViews"], out var disableViews) && disableViews)
                {
                    options.Filters.Add(new DisableViewResultFilterAttribute());
                }
            })
            .AddNewtonsoftJson(options =>
            {
                // Copies the contract resolver and date format from
                // JsonFunctions.SerializerSettings, so MVC JSON output follows those same
                // settings.
                options.SerializerSettings.ContractResolver =
                    JsonFunctions.SerializerSettings.ContractResolver;
                options.SerializerSettings.DateFormatHandling =
                    JsonFunctions.SerializerSettings.DateFormatHandling;
            });

            // In Development, Vite is pointed at an HTTPS dev server on port 8080 with the SPA
            // package one directory up. AutoRun is false, so that server is not started by this
            // process. A non-blank Vite:Server:Host value, trimmed, overrides the host. Production
            // only sets the asset base path to /app/.
            services.AddViteServices(options =>
            {
                if (HostingEnvironment.IsDevelopment())
                {
                    options.Server.AutoRun = false;
                    options.Server.Https = true;
                    options.Server.Port = 8080;
                    options.Server.PackageDirectory = "../axshare_spa/";
                    options.Server.PackageManager = "yarn";
                    options.Server.ScriptName = "dev";

                    var viteHost = Configuration["Vite:Server:Host"];
                    if (!string.IsNullOrWhiteSpace(viteHost))
                    {
                        options.Server.Host = viteHost.Trim();
                    }
                }

                if (HostingEnvironment.IsProduction())
                {
                    options.Base = "/app/";
                }
            });

            // When enabled, every kind of X-Forwarded header is honored. Clearing KnownIPNetworks
            // and KnownProxies removes the default loopback-only list, so forwarded values are
            // accepted from any upstream address.
            if (AxConfig.Current.UseForwardedHeaders)
            {
                Microsoft.Extensions.DependencyInjection.OptionsServiceCollectionExtensions.Configure<ForwardedHeadersOptions>(services, options =>
                {
                    options.ForwardedHeaders = ForwardedHeaders.All;
                    options.KnownIPNetworks.Clear();
                    options.KnownProxies.Clear();
                });
            }

            // Host filtering is built here only on-prem, with a configured host and the check not
            // skipped, and only when AllowedHosts is empty or "*". An explicit AllowedHosts value
            // is left as configured.
            if (AxConfig.ON_PREM && AxConfig.Current.AxShareHostDefined && !AxConfig.Current.SkipAxShareHostCheck)
            {
                var allowedHosts = Configuration["AllowedHosts"];
                var stringWasSpecified = !string.IsNullOrEmpty(allowedHosts) && !allowedHosts.Equals("*", StringComparison.OrdinalIgnoreCase);
                if (!stringWasSpecified)
                {
                    Microsoft.Extensions.DependencyInjection.OptionsServiceCollectionExtensions.Configure<HostFilteringOptions>(services, options =>
                    {
                        List<string> hosts = new List<string>
                        {
                            AxConfig.Current.AxShareHost,   // We have validated that AXSHARE_HOST is defined.
                            "localhost",                    // always allow localhost
                            "127.0.0.1",                    // always allow 127.0.0.1
                        };

                        if (!string.IsNullOrEmpty(AxConfig.Current.AlternateHost))
                        {
                            hosts.Add(AxConfig.Current.AlternateHost);
                        }

                        if (!string.IsNullOrEmpty(AxConfig.Current.AxSitesPrototypeDomain))
                        {
                            // The leading * lets any subdomain match. For example, a prototype
                            // domain ".protos.example" becomes the host pattern
                            // "*.protos.example".
                            hosts.Add("*" + AxConfig.Current.AxSitesPrototypeDomain);
                        }

                        // Distinct drops repeated entries, e.g. when AlternateHost equals the main
                        // host or is "localhost". The comparison is case-sensitive.
                        options.AllowedHosts = hosts.Distinct().ToList();
                    });
                }

                // Otherwise we will use whatever is already set in appsettings.json.
            }

            services.AddResponseCompression();

            services.AddCors(options =>
            {
                // Null or empty prototype domains are dropped before any origin is built from
                // them.
                var prototypeDomains = new List<string>
                {
                    AxConfig.Current.AxSitesPrototypeDomain,
                    AxConfig.Current.AxSitesFramedPrototypeDomain,
                }.Where(d => !string.IsNullOrEmpty(d));

                var allPrototypeOrigins = prototypeDomains
                    .SelectMany(domain => new[]
                    {
                        $"http://*{domain}",
                        $"https://*{domain}",
                    });
                // Fixed local and app origins plus the configured client URL. Entries such as
                // "share" and "portal" are not absolute URIs, so normalization only lowercases
                // them.
                var staticOrigins = new List<string>
                {
                    "app://.",
                    "https://localhost:8080",
                    "https://localhost:8081",
                    "https://localhost:44300",
                    "https://axaccount:44301",
                    "https://localhost:5173",
                    "https://localhost:5174",
                    "https://localhost:5175",
                    "https://localhost:5002",
                    "share",
                    "portal",
                    AxConfig.Current.AxShareClientUrl,
                };
                var ssoTargetUrls = AxConfig.Current.SsoTargetUrls;
                var allowedOrigins = allPrototypeOrigins
                    .Concat(staticOrigins)
                    .Concat(ssoTargetUrls)
                    .Select(GetNormalizedOrigin)
                    .Distinct()
                    .ToArray();

                // The exception id header is always exposed to browser scripts. The profiler ids
                // header is exposed only when profiling is enabled.
                var exposedHeaders = new List<string> { HeaderNames.X_Exception_Id };
                if (AxConfig.Current.IsProfilingEnabled)
                {
                    exposedHeaders.Add(HeaderNames.X_MiniProfiler_Ids);
                }

                // Development and Skipped
                if (HostingEnvironment.IsDevelopment() || AxConfig.Current.SkipAxShareHostCheck)
                {
                    // Development, or a skipped host check, gets a policy that accepts every
                    // origin with credentials. SetIsOriginAllowed(origin => true) is used because
                    // the CORS builder refuses AllowAnyOrigin combined with AllowCredentials.
                    options.AddPolicy(CorsPolicyName, builder =>
                        builder.AllowAnyMethod()
                            .AllowAnyHeader()
                            .AllowCredentials()
                            .WithExposedHeaders(exposedHeaders.ToArray())
                            .SetIsOriginAllowed(origin => true));
                }

                // /fonts is nongated and accessed by Safari through anonymous CORS fetches
                options.AddPolicy(FontsCorsPolicy, builder =>
                    builder.AllowAnyOrigin()
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .WithExposedHeaders(HeaderNames.X_Exception_Id));

                // Production or non-Dev Testing
                if (HostingEnvironment.IsProduction() || HostingEnvironment.IsTesting())
                {
                    // In Production or Testing with the check enabled, only the normalized origin
                    // list is accepted, with wildcard subdomain matching. An environment that is
                    // none of Development, Production or Testing, with the check enabled, gets no
                    // policy under CorsPolicyName from this method.
                    if (!AxConfig.Current.SkipAxShareHostCheck)
                    {
                        options.AddPolicy(CorsPolicyName, builder =>
                            builder.SetIsOriginAllowedToAllowWildcardSubdomains()
                                .WithOrigins(allowedOrigins)
                                .AllowAnyMethod()
                                .AllowAnyHeader()
                                .AllowCredentials()
                                .WithExposedHeaders(exposedHeaders.ToArray()));
                    }
                }
            });

            services.Configure<FormOptions>(options =>
            {
                // Lifts the form value length limit and the multipart body length limit to
                // int.MaxValue, so large form posts are not rejected by these two limits.
                options.ValueLengthLimit = int.MaxValue;
                options.MultipartBodyLengthLimit = int.MaxValue;
            });

            // The Atlassian Connect services and DbInstalledInstancePersister are registered only
            // when at least one of the two integrations is on. Configure checks the same two flags
            // before calling UseAtlassianConnect.
            if (AxConfig.Current.JiraIntegrationEnabled || AxConfig.Current.ConfluenceIntegrationEnabled)
            {
                services.AddAtlassianConnect(options =>
                    {
                        // The fixed domain set gains the configured prototype domain; the HashSet
                        // ignores it if already present. Each product below receives its own list
                        // copy.
                        var additionalDomains = new HashSet<string> { ".domain-one.example", ".domain-two.example", ".domain-three.example", ".domain-four.example" };
                        if (!string.IsNullOrEmpty(AxConfig.Current.AxSitesPrototypeDomain))
                        {
                            additionalDomains.Add(AxConfig.Current.AxSitesPrototypeDomain);
                        }
                        // Jira and Confluence share the callback and descriptor paths but differ
                        // in prefix and add-on key. The key comes from configuration and falls
                        // back to a fixed default when absent.
                        if (AxConfig.Current.JiraIntegrationEnabled)
                        {
                            options.Jira = new AtlassianOptions
                            {
                                Prefix = "/jira",
                                InstallCallbackPath = "/installed",
                                UninstallCallbackPath = "/uninstalled",
                                DescriptorPath = "/app/atlassian-connect.json",
                                EnabledCallbackPath = "/enabled",
                                DisabledCallbackPath = "/disabled",
                                AddOnKey = Configuration["JiraIntegrationAddonKey"] ?? "quaratia.cloud.jira",
                                AllowedDomains = additionalDomains.ToList(),
                            };
                        }
                        if (AxConfig.Current.ConfluenceIntegrationEnabled)
                        {
                            options.Confluence = new AtlassianOptions
                            {
                                Prefix = "/confluence",
                                InstallCallbackPath = "/installed",
                                UninstallCallbackPath = "/uninstalled",
                                DescriptorPath = "/app/atlassian-connect.json",
                                EnabledCallbackPath = "/enabled",
                                DisabledCallbackPath = "/disabled",
                                AddOnKey = Configuration["ConfluenceIntegrationAddonKey"] ?? "quaratia.cloud.confluence",
                                AllowedDomains = additionalDomains.ToList(),
                            };
                        }
                    })
                    .AddPersister<DbInstalledInstancePersister>();
            }

            services.AddCsp(32);

            // MCP services are registered only when EnableMcp is set. Configure maps the mcp
            // endpoint under the same flag.
            if (AxConfig.Current.EnableMcp)
            {
                services.AddMcpServices();
            }

            // Builds the primary handler for both named clients. Cookies are off, so the pooled
            // handlers keep no cookie state between requests.
            static HttpMessageHandler getHttpMessageHandler(IServiceProvider serviceProvider)
            {
                var handler = new HttpClientHandler { UseCookies = false };
                // On-prem, and whenever the profiling options are missing or disabled, the plain
                // handler is returned without tracing.
                if (AxConfig.ON_PREM)
                {
                    return handler;
                }

                var profilingOptions = serviceProvider.GetService<IOptions<ProfilingOptions>>();
                if (profilingOptions == null || !profilingOptions.Value.Enabled)
                {
                    return handler;
                }

                // Otherwise the X-Ray tracing handler wraps the plain handler and the profiling
                // handler wraps both. An outgoing request therefore passes profiling, then
                // tracing, then the network.
                return new ProfiledHttpHandler(new HttpClientXRayTracingHandler(handler));
            }
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Runs the database version check before the pipeline is built, so the upgrade flag is
            // already settled when requests start arriving.
            HandleDbUpgradeRequired();

            // Forwarded headers are applied first so every later middleware sees the client's
            // scheme, host and address rather than the proxy's.
            if (AxConfig.Current.UseForwardedHeaders)
                app.UseForwardedHeaders();

            app.UseSecurityHeaders();

            // RequestMiddleware, initialized in the constructor, runs early for every request,
            // ahead of the exception handlers and CORS.
            app.UseMiddleware<RequestMiddleware>();
            app.UseMiddleware<ViewerTokenHeaderToQueryMiddleware>();

            // Testing uses its own exception handler and Development uses the developer page.
            // Other environments add no exception handler here.
            if (HostingEnvironment.IsTesting())
                app.UseIntegrationTestingExceptionHandler();
            else if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

#pragma warning disable 618
            // Requests under /fonts get the fonts policy. UseWhen rejoins the main pipeline
            // afterwards, so the main CORS middleware still runs for them. The OnStarting callback
            // runs when headers are about to be sent; it then forces Access-Control-Allow-Origin
            // to * and removes Allow-Credentials.
            app.UseWhen(c => c.Request.Path.StartsWithSegments("/fonts"), builder =>
            {
                builder.UseCors(FontsCorsPolicy);
                builder.Use(async (context, next) =>
                {
                    context.Response.OnStarting(state =>
                    {
                        var httpContext = (HttpContext)state;
                        httpContext.Response.Headers[Microsoft.Net.Http.Headers.HeaderNames.AccessControlAllowOrigin] = "*";
                        httpContext.Response.Headers.Remove(Microsoft.Net.Http.Headers.HeaderNames.AccessControlAllowCredentials);
                        return Task.CompletedTask;
                    }, context);
                    await next();
                });
            });
#pragma warning restore 618

            // https://web.dev/coop-coep/
            app.Use(async (ctx, next) =>
            {
                // Adds Origin-Agent-Cluster: ?1 to every response just before its headers are
                // sent. This asks the browser to place the page in an origin-keyed agent cluster.
                ctx.Response.OnStarting(async () =>
                {
                    ctx.Response.Headers["Origin-Agent-Cluster"] = "?1";
                });
                await next();
            });

            // Main CORS policy for all requests. It sits before response caching, static files and
            // endpoints, so their responses are handled under the policy.
            app.UseCors(CorsPolicyName);
            app.UseResponseCaching();
            app.UseResponseCachingFeature();
            app.UseDefaultFiles();

            // Start configure SPA server
            app.UseSpaStaticFiles(FrontEndPrefix);

            if (AxConfig.Current.JiraIntegrationEnabled || AxConfig.Current.ConfluenceIntegrationEnabled)
            {
                app.UseAtlassianConnect();
            }

            app.UseCachedStaticFiles(env);

            app.UseProfiling();

            // Fix for https://community.atlassian.com/t5/Jira-Software-questions/InvalidDataException-with-Jira-REST-API/qaq-p/1045588
            // The patch allows HttpRequest.ReadFormAsync() to read large multipart/form-data request bodies
            // https://github.com/aspnet/AspNetCore/issues/22521
            // some files (like logs) must not be buffered, otherwise server stops responding on large files.
            app.Use(next => ctx =>
            {
                // Paths ending in .html, .js or .css, and SignalR paths under /hubs, pass through
                // without buffering. Every other request body is made rewindable, so later
                // middleware such as the multipart patch below can read it more than once.
                var path = ctx.Request.Path;
                if (path.Value.EndsWith(".html")) return next(ctx);
                if (path.Value.EndsWith(".js")) return next(ctx);
                if (path.Value.EndsWith(".css")) return next(ctx);
                if (path.StartsWithSegments("/hubs")) return next(ctx);

                ctx.Request.EnableBuffering();
                return next(ctx);
            });

            app.UsePatchedRpMultipartFormData();
            // The current-context and sub-instance middleware run before every MapWhen branch
            // below, so the setup and maintenance branches also get them.
            app.UseCurrentContext();
            app.UseSubInstanceContext();
            app.UseCustomHeadersMiddleware();

            // Last middleware to proxy requests into Vite's dev server
            // This must be the last component so that assets can be accessed and executed through the parent site.
            app.UseSpaServer(FrontEndPrefix);
            // End configure SPA server


            app.MapWhen(ctx => AxConfig.ON_PREM && JsonLoadExceptionHolder.JsonLoadException != null, appBuilder =>
            {
#pragma warning restore 618
                // On-prem with a failed JSON settings load, each request enters this branch and
                // never returns to the main pipeline. The failed-config middleware runs first,
                // then the setup middleware.
                appBuilder.UseOnPremFailedConfigMiddleware();
                appBuilder.UseOnPremSetupMiddleware();
            });

            // While setup or a database upgrade is pending, requests are confined to this terminal
            // branch. They pass license and host checks, then a small route table: the not-found
            // page, user/GetConfig, setup actions and status. Anything unmatched falls through to
            // the setup middleware. The condition is evaluated per request, so clearing the flags
            // takes effect without rebuilding the pipeline.
            app.MapWhen(ctx => AxConfig.Current.NeedsSetup || AxConfig.Current.NeedsDbUpgrade, appBuilder =>
            {
                appBuilder.UseOnPremLicenseCheckMiddleware();
                appBuilder.UseHostCheckMiddleware();
                appBuilder.UseRouting();

                appBuilder.UseEndpoints(endpoints =>
                {
                    endpoints.MapControllerRoute(
                        name: "NotFound",
                        pattern: "fs/NotFound",
                        defaults: new { controller = "Filesystem", action = "NotFound" });
                    AddSafeUserRoute(endpoints);
                    AddSetupRoute(endpoints);
                    AddStatusRoute(endpoints);
                });
                appBuilder.UseOnPremSetupMiddleware();
            });

            // On-prem, requests that got past the branches above go through the first-setup
            // middleware before main routing.
            if (AxConfig.ON_PREM)
            {
                app.UseOnPremFirstSetupMiddleware();
            }

            // Matches against the endpoints added by the UseEndpoints calls that follow on this
            // builder. A request left without an endpoint continues to the UseWhen passes further
            // down.
            app.UseRouting();
            app.UseAuthorization();

            if (AxConfig.Current.EnablePushNotifications)
            {
                // With push notifications on, /hubs requests get SignalR authentication before the
                // notifications hub endpoint runs.
                app.UseWhen(ctx => ctx.Request.Path.StartsWithSegments("/hubs"), (appBuilder) =>
                {
                    appBuilder.UseSignalRAuthentication();
                });
                app.UseEndpoints(endpoints =>
                {
                    endpoints.MapHub<NotificationsHub>("/hubs/notifications");
                });
            }

            app.UseEndpoints(endpoints =>
            {
                AddGetProfileImgRoute(endpoints);

                // Cloud account-service-only mode exposes only the user, status, identity and
                // support routes plus a catch-all fallback. Every other configuration maps the
                // prototype token route and a dynamic site-domain route that accepts any path.
                if (!AxConfig.ON_PREM && AxConfig.Current.AccountServiceOnly)
                {
                    AddUserRoute(endpoints);
                    AddStatusRoute(endpoints);
                    AddSamlRoute(endpoints);
                    AddSupportRoute(endpoints);
                    AddCatchAllRoute(endpoints);
                }
                else
                {
                    endpoints.MapPrototypeTokenSet(); // Must be applied before routing to Shortcut and SiteDomain controllers.

                    endpoints.MapDynamicControllerRoute<SiteDomainRouteValueTransformer>("{**slug}");
                }
            });

            // The host check runs for requests no endpoint above has handled, except in cloud
            // account-service-only mode.
            if (AxConfig.ON_PREM || !AxConfig.Current.AccountServiceOnly)
            {
                app.UseHostCheckMiddleware();
            }

            // Runs only when no endpoint has been selected yet, and does a fresh routing pass over
            // this branch's own route table. Conventional routes take precedence in the order they
            // are added, which the ordering notes below depend on.
            app.UseWhen(ctx => ctx.GetEndpoint() == null, builder =>
            {
                builder.UseRouting();
                builder.UseAuthorization();

                builder.UseEndpoints(endpoints =>
                {
                    // This thumbnail route is added before the broader gsc/{shortcut}/{*path}
                    // route. That way gsc/{shortcut}/thumbnails/{pageId}.png reaches the thumbnail
                    // action instead of GetStaticContent.
                    endpoints.MapControllerRoute(
                        name: "GetCurrentPageThumbnail",
                        pattern: "gsc/{shortcut}/thumbnails/{pageId}.png",
                        defaults: new {controller = "Prototype", action = "GetCurrentPageThumbnail", restPath = "", version = ""});

                    endpoints.MapControllerRoute(
                        name: "GetStaticContent",
                        pattern: "gsc/{shortcut}/{*path}",
                        defaults: new {controller = "Prototype", action = "GetStaticContent", restPath = "", version = ""});
                    
                    endpoints.MapControllerRoute(
                        name: "GetStaticResource",
                        pattern: "gsr/{resourceDirVersion}/{*path}",
                        defaults: new {controller = "Prototype", action = "GetStaticResource", restPath = "", version = ""});

                    // Do not integrate with the existing Prototype/GetStaticContent/ endpoint because that is used by publish 2.x to load styles and designData through an iFrame.
                    endpoints.MapControllerRoute(
                        name: "GetBundleFile",
                        pattern: "gbf/{*path}",
                        defaults: new { controller = "Prototype", action = "GetBundleFile", version = "" });

                    endpoints.MapControllerRoute(
                        name: "GetPpi",
                        pattern: "gppi/{shortcut}/{prototypeId}",
                        defaults: new { controller = "Prototype", action = "GetPpi", restPath = "", version = ""});

                    // Must be before get safe html route
                    endpoints.MapControllerRoute(
                        name: "GetFilePosition",
                        pattern: "gfp/{shortcut}/{*s3BundlePath}",
                        defaults: new {controller = "Prototype", action = "GetFilePosition", version = "", restPath = ""});
                    AddExpoRoutes(endpoints);

                    // Disko routes exist only in the cloud.
                    if(!AxConfig.ON_PREM)
                    {
                        endpoints.MapControllerRoute(
                            name: "Disko",
                            pattern: "disko/{action}",
                            defaults: new { controller = "Disko", action = "Create" });
                    }

                    endpoints.MapControllerRoute(
                        name: "Framed",
                        pattern: "framed/{action}",
                        defaults: new { controller = "Framed", action = "GetTrustedDomains" });

                    endpoints.MapControllerRoute(
                        name: "GetPackageFromKey",
                        pattern: "versions/getpackagefromkey/{*path}",
                        defaults: new { controller = "Versions", action = "GetPackageFromKey", version = "" });

                    endpoints.MapControllerRoute(
                        name: "ShowPrototypeFull",
                        pattern: "prototype/show/{shortcut}/{*path}",
                        defaults: new { controller = "Prototype", action = "Show", restPath = "", version = "" });

                    endpoints.MapControllerRoute(
                        name: "SecureReference",
                        pattern: "sref/",
                        defaults: new { controller = "Prototype", action = "SecureReference" });

                    // Do not integrate with the existing FontCss route because that is still used by Publish < 2.7
                    endpoints.MapControllerRoute(
                        name: "FontCss",
                        pattern: "fontcss",
                        defaults: new { controller = "FontCss", action = "Index" });

                    AddUserRoute(endpoints);                                // user/logout

                    AddRedirectRoute(endpoints);
                    endpoints.MapControllerRoute(
                        name: "FilesysCon",
                        pattern: "fs/{action}",
                        defaults: new { controller = "Filesystem" });
                    endpoints.MapControllerRoute(
                        name: "Branding",
                        pattern: "branding",
                        defaults: new { controller = "Account", action = "Branding" });
                    // Enterprise registration under asec/ is mapped only in the cloud, and only
                    // when sub-instances are supported.
                    if (AxConfig.Current.SubInstancesSupported && !AxConfig.ON_PREM)
                    {
                        endpoints.MapControllerRoute(
                            name: "EnterpriseRegister",
                            pattern: "asec/{action}",
                            defaults: new { controller = "Enterprise" });
                    }
                    endpoints.MapControllerRoute(
                        name: "Account",
                        pattern: "account/{action}",
                        defaults: new { controller = "Account" });
                    endpoints.MapControllerRoute(
                        name: "Admin",
                        pattern: "admin/{action}",
                        defaults: new { controller = "Admin" });
                    endpoints.MapControllerRoute(
                        name: "Sites",
                        pattern: "sites/{action}",
                        defaults: new { controller = "Sites", action = "Manage" });
                    endpoints.MapControllerRoute(
                        name: "Prototype",
                        pattern: "prototype/{action}/{shortcut?}",
                        defaults: new { controller = "Prototype", action="Create", version = "" });
                    endpoints.MapControllerRoute(
                        name: "Feed",
                        pattern: "feed/{action}",
                        defaults: new { controller = "Feed" });
                    endpoints.MapControllerRoute(
                        name: "Ai",
                        pattern: "ai/{action}",
                        defaults: new { controller = "AiSse" });

                    AddStatusRoute(endpoints);                              // No slash after "status"

                    if (!AxConfig.ON_PREM)
                    {
                        AddSupportRoute(endpoints);                             // No slash after "_support"
                        if (AxConfig.Current.EnableWorkspacesMigration)
                        {
                            AddMigrationRoute(endpoints);
                        }
                    }

                    // Added before the generic notification/{action} route, so
                    // notification/manage/{referrer} reaches Manage with the referrer value filled
                    // in.
                    endpoints.MapControllerRoute(
                        name: "NotificationTeams",
                        pattern: "notification/manage/{referrer}",
                        defaults: new { controller = "Notification", action = "Manage", referrer = "" });

                    endpoints.MapControllerRoute(
                        name: "Notification",
                        pattern: "notification/{action}",
                        defaults: new { controller = "Notification", action = "Index" });

                    AddSamlRoute(endpoints);                                // No slash after "identity"
                    endpoints.MapControllerRoute(
                        name: "Versions",
                        pattern: "versions/{action}",
                        defaults: new { controller = "Versions", action = "Index" });
                    endpoints.MapControllerRoute(
                        name: "Debug",
                        pattern: "debug/{action}",
                        defaults: new { controller = "Debug" });

                    endpoints.MapControllerRoute(
                        name: "ActionHandler",
                        pattern: "actions/{action}",
                        defaults: new { controller = "ActionHandler", action = "Execute" });

                    endpoints.MapControllerRoute(
                        name: "Organization",
                        pattern: "organization/{action}",
                        defaults: new { controller = "Organization" });

                    endpoints.MapControllerRoute(
                        name: "GetOEmbedData",
                        pattern: "oembed",
                        defaults: new { controller = "Prototype", action = "GetOEmbedData" });

                    // Portal routes exist only in the cloud and are absent in account-service-only
                    // mode.
                    if(!AxConfig.ON_PREM && !AxConfig.Current.AccountServiceOnly)
                    {
                        endpoints.MapControllerRoute(
                            name: "Portal",
                            pattern: "portal/{action}",
                            defaults: new { controller = "Portal" });
                    }

                    // On-prem, only four named setup actions are reachable here, unlike the whole
                    // setup/{action} route of the setup branch.
                    if (AxConfig.ON_PREM)
                    {
                        AddSafeSetupRoutes(endpoints);
                    }
                    if (AxConfig.Current.EnableMcp)
                    {
                        AddMcpRoutes(endpoints);
                    }

                    endpoints.MapControllerRoute(
                        name: "Search",
                        pattern: "search/{action}",
                        defaults: new { controller = "Search" });
                    // An empty path goes to User/Login.
                    endpoints.MapControllerRoute(
                        name: "Root",
                        pattern: "",
                        defaults: new { controller = "User", action = "Login" });
                });
            });

            // A last pass for requests still without an endpoint. The
            // MivoLiaomainRouteValueTransformer route over any path is tried first, and the
            // CatchAll controller's Index is the fallback.
            app.UseWhen(ctx => ctx.GetEndpoint() == null, builder =>
            {
                builder.UseRouting();

                builder.UseEndpoints(endpoints =>
                {
                    endpoints.MapDynamicControllerRoute<MivoLiaomainRouteValueTransformer>("{**slug}");
                    AddCatchAllRoute(endpoints);
                });
            });
        }

        private static string GetNormalizedOrigin(string origin)
        {
            if (Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    // UriBuilder starts with the scheme's default port, so only a non-default port
                    // needs to be set explicitly.
                    var builder = new UriBuilder(uri.Scheme.ToLowerInvariant(), uri.IdnHost.ToLowerInvariant());
                    if (!uri.IsDefaultPort)
                    {
                        builder.Port = uri.Port;
                    }
                    return builder.Uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
                }
            }
            return origin.ToLowerInvariant();
        }

        private static void AddGetProfileImgRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "GetProfileImg",
                pattern: "gpi/{*path}",
                defaults: new { controller = "User", action = "GetProfileImg", version = "" });
        }

        private static void AddUserRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "User",
                pattern: "user/{action}",
                defaults: new { controller="User", action = "Login" });
        }

        /// <summary>
        /// Exposes only user/GetConfig, with GetConfig as its action. The setup and upgrade branch
        /// uses it in place of the full user route.
        /// </summary>
        private static void AddSafeUserRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "User",
                pattern: "user/GetConfig",
                defaults: new { controller="User", action = "GetConfig" });
        }

        private static void AddRedirectRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "Redirect",
                pattern: "redirect/{action}",
                defaults: new { controller="Redirect", action = "Go" });
        }

        private static void AddExpoRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "GetExpoImage",
                pattern: "gei/{shortcut}/{*path}",
                defaults: new {controller = "Expo", action = "GetExpoImage", restPath = "", version = ""});
            endpoints.MapControllerRoute(
                name: "Expo",
                pattern: "expo/{action}/{shortcut?}",
                defaults: new { controller = "Expo", action="Create", version = "" });
        }

        private static void AddStatusRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "Status",
                pattern: "status/{action}",
                defaults: new { controller = "Status", action = "Index" });
        }

        private static void AddSupportRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "Support",
                pattern: "_support/{action}",
                defaults: new { controller = "Support", action = "Index" });
        }

        private static void AddMigrationRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "Migration",
                pattern: "migration/{action}",
                defaults: new { controller = "Migration" });
        }

        private static void AddSamlRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "Identity",
                pattern: "identity/{action}",
                defaults: new { controller = "identity", action = "editaccounts" });
        }

        /// <summary>
        /// Maps a fallback endpoint to CatchAll/Index. It is chosen only when no other endpoint in
        /// the same route table matches.
        /// </summary>
        static void AddCatchAllRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapFallbackToController("Index", "CatchAll");
        }

        /// <summary>
        /// Maps setup/{action} with no default action, so a bare setup/ path does not match it.
        /// </summary>
        static void AddSetupRoute(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "Setup",
                pattern: "setup/{action}",
                defaults: new { controller = "Setup" });
        }

        /// <summary>
        /// Each of the four actions has its own fixed path, so no other Setup action is reachable
        /// through these routes.
        /// </summary>
        static void AddSafeSetupRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapControllerRoute(
                name: "HasRpEnterpriseUsers",
                pattern: "setup/HasRpEnterpriseUsers",
                defaults: new { controller = "Setup", action = "HasRpEnterpriseUsers" });
            endpoints.MapControllerRoute(
                name: "SetupGetLicenseKey",
                pattern: "setup/GetLicenseKey",
                defaults: new { controller = "Setup", action="GetLicenseKey" });
            endpoints.MapControllerRoute(
                name: "SetupSetLicenseKey",
                pattern: "setup/SetLicenseKey",
                defaults: new { controller="Setup", action="SetLicenseKey" });
            endpoints.MapControllerRoute(
                name: "SetupFinalize",
                pattern: "setup/Finalize",
                defaults: new { controller="Setup", action="Finalize" });
        }

        private static void AddMcpRoutes(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapMcp("mcp");
        }

        /// <summary>
        /// Writes missing required settings to customsettings.json in the content root, only when
        /// AxConfig.Current reports some missing, and returns whatever the writer says about
        /// changing the file. With nothing missing, it returns false without touching the file.
        /// </summary>
        public static bool SetRequiredSettings(string contentRootPath)
        {
            // This returns true if the settings file is updated, meaning a reload or re-initializing of the AxConfig
            var settingsFileChanged = false;
            if (AxConfig.Current.RequiredSettingsMissing)
            {
                string customSettingsPath = Path.Combine(contentRootPath, "customsettings.json");

                settingsFileChanged = AxSettingsWriter.WriteMissingSettings(customSettingsPath);
            }

            return settingsFileChanged;
        }

        /// <summary>
        /// Rebuilds the static state from configuration. The constructor calls it after writing
        /// settings and reloading.
        /// </summary>
        public static void ReInitApp(IConfiguration configuration)
        {
            // Order matters: config (already reloaded by the caller) is re-read first, then storage is
            // rebuilt from the new storage type, then the DB version is checked against the new
            // connection settings.
            AxConfig.Init(configuration);
            AxStorage.Init(GetStorageProvider());
            HandleDbUpgradeRequired();
        }

        // Will turn on NeedsDbUpgrade to put the site in maintenance mode if there is a new schema.
        // Only works AxShareHost Setting is defined, and we may not be done with setup in OnPrem.
        public static void HandleDbUpgradeRequired()
        {
            // Skipped in the cloud, during on-prem setup, and while a database connection error is
            // recorded. Because a failed check records its exception below, later calls skip the
            // check from then on.
            if (!AxConfig.ON_PREM
                || AxConfig.Current.NeedsSetup
                || OnPremSettingsDictionary.DbConnectionError != null)
            {
                return;
            }

            try
            {
                var dbVersionMatch =  IsLatestDbVersion();

                // This method is synchronous, so it waits on the async check with
                // GetAwaiter().GetResult(). That rethrows the original exception into the catch
                // rather than an AggregateException. A version mismatch marks the database as
                // needing an upgrade.
                if (!dbVersionMatch.GetAwaiter().GetResult())
                {
                    OnPremConfiguration.Current.NeedsDbUpgrade = true;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a connection or query error, is logged and stored in
                // DbConnectionError, which also stops the check on later calls.
                Log.Error("Unable to check if Db upgrade is required", e);
                OnPremSettingsDictionary.DbConnectionError = e;
            }
        } // End of HandleDbUpgradeRequired

        /// <summary>
        /// Compares the schema version this build expects with the one recorded in the database. It
        /// connects through the unified connection string built for the configured dialect.
        /// </summary>
        private static async Task<bool> IsLatestDbVersion()
        {
            var connString = DbUtils.BuildUnifiedConnectionString(AxConfig.Current.DbDialect, 
                AxConfig.Current.GetConnectionString(false));
            var db = new ValdeRo.Admin.DbManager
            {
                // Required to populate the schema version table in case it
                // doesn't exist due to running an old version of the app.
                Dialect = AxConfig.Current.DbDialect,
                UserConnectionString = connString
            };
            Version appDbVersion = db.LatestVersion;
            Version dbVersion;
            var currentVersion = await db.GetCurrentVersion();
            dbVersion = currentVersion ?? new Version(1, 0, 0, 0);

            // Only exact equality passes. A database at a newer version than this build expects
            // also returns false and sets the upgrade flag.
            return appDbVersion == dbVersion;
        } // End of IsLatestDbVersion
        
        /// <summary>
        /// Maps AxStorageType to a new provider instance on each call. Both the constructor and
        /// ReInitApp pass the result to AxStorage.Init.
        /// </summary>
        public static IStorageProvider GetStorageProvider()
        {
            switch(AxConfig.Current.AxStorageType)
            {
                case StorageType.File:
                    return new FileStorage();
                case StorageType.S3:
                    return new S3Storage();
                case StorageType.Db:
                    return new DbStorage();
                case StorageType.InMemory:
                    return new InMemoryStorage();
            }

            // Reached for any enum value not handled above; the message includes that value.
            throw new NotImplementedException($"Storage type {AxConfig.Current.AxStorageType} is not supported.");
        }
    }
}
