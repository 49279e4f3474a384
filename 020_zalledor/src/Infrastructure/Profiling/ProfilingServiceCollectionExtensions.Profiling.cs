/*
 * Registers profiling settings and MiniProfiler. One cookie check,
 * ProfilingTicket.ValidateRequest, decides whether a request is profiled and whether stored
 * results and result lists may be viewed. Options bind first from the Profiling section and then
 * from an optional delegate. Because the delegate's Configure is registered second, its values win
 * where both set a field. Results go to Redis when a connection string is configured; otherwise
 * MiniProfiler's default storage stays in place.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Profiling;
using StackExchange.Profiling.Storage;
using System;
using zalledor.Authentication;
using ValdeRo.Config;
using Microsoft.AspNetCore.Http;


namespace zalledor.Infrastructure.Profiling {
    public static class ProfilingServiceCollectionExtensions {
        public static IServiceCollection AddQuaratiaCloudProfiling(this IServiceCollection services,
            IConfiguration configuration, Action<ProfilingOptions> configureOptions = null) {
            // The ProfilingOptions object we're injecting here contains global options that can be configured via 
            // appsettings.json configuration file under the "Profiling" section. 
            services
                .Configure<ProfilingOptions>(configuration
                    .GetSection(ProfilingOptions.CONFIG_SECTION_NAME));

            // The configureOptions delegate would contain local options defined in Startup.cs
            if (configureOptions != null)
                services.Configure(configureOptions);

            services
                .AddMiniProfiler(options => {
                    // The method group is converted to Func<HttpRequest, bool>. All three settings
                    // share it, so a request without a readable, unexpired ticket cookie is
                    // neither profiled nor shown any results.
                    options.ResultsAuthorize = (Func<HttpRequest, bool>) ProfilingTicket.ValidateRequest;
                    options.ResultsListAuthorize = (Func<HttpRequest, bool>) ProfilingTicket.ValidateRequest;
                    options.ShouldProfile = (Func<HttpRequest, bool>) ProfilingTicket.ValidateRequest;

                    // Tags each profile with the authenticated user's GUID as a string. A missing
                    // or invalid UserAuthentication gives null, so the profile carries no user.
                    options.UserIdProvider = req => {
                        var tmpServices = req.HttpContext.RequestServices;
                        UserAuthentication auth = tmpServices.GetService<UserAuthentication>();
                        if (auth == null || !auth.Valid)
                            return null;
                        else
                            return auth.UserGuid.ToString();
                    };

                    // This uses the MiniProfiler 
                    if (!string.IsNullOrEmpty(AxConfig.Current.RedisConnectionString)) {
                        
                        // Results are stored in Redis instead of the default storage.
                        options.Storage = new RedisStorage(connectionString: AxConfig.Current.RedisConnectionString);
                    }

                    // These lists filter the stack trace snippets recorded with each timing.
                    // Frames from data access, retry policies, framework code and async plumbing
                    // methods such as MoveNext are dropped, which keeps the snippets short.
                    options.ExcludedAssemblies.Add("MySql.Data.MySqlClient");
                    options.ExcludedAssemblies.Add("NHibernate");
                    options.ExcludedAssemblies.Add("Polly");
                    options.ExcludedAssemblies.Add("Microsoft.Extensions.Http.Polly");
                    options.ExcludedMethods.Add("MoveNext");
                    options.ExcludedMethods.Add("Next");
                    options.ExcludedMethods.Add("InvokeAsync");
                    options.ExcludedMethods.Add("Invoke");

                    options.ExcludedAssemblies.Add("System.Private.CoreLib");
                    options.ExcludedAssemblies.Add("System.Net.Http");
                    options.ExcludedAssemblies.Add("System.Threading");
                    options.ExcludedAssemblies.Add("System.Threading.ThreadPool");
                    options.ExcludedAssemblies.Add("Microsoft.AspNetCore.StaticFiles");
                    options.ExcludedAssemblies.Add("Microsoft.AspNetCore.Mvc");
                    options.ExcludedAssemblies.Add("Microsoft.AspNetCore.Mvc.Core");
                    options.ExcludedAssemblies.Add("AWSXRayRecorder.Handlers.AspNetCore");
                    options.ExcludedAssemblies.Add("Quaratia.Atlassian.Connect");
                    options.ExcludedAssemblies.Add("Quaratia.Cloud.Profiling");
                    // Requests whose path contains any of these strings, such as /status or
                    // anything under /hubs/, are not profiled.
                    options.IgnoredPaths.Add("/hubs/");
                    options.IgnoredPaths.Add("/status");
                    options.IgnoredPaths.Add("/.js");
                    options.IgnoredPaths.Add("/.css");

                    // Shows the popup's controls and places the popup on the right side of the
                    // page.
                    options.ShowControls = true;
                    options.PopupRenderPosition = StackExchange.Profiling.RenderPosition.Right;
                });

            return services;
        }
    }
}
