using ValdeRo.Config;
using ValdeRo.Config.Extensions;
using ValdeRo.Config.Utils;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using NLog.Web;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Core
{
    public class Program
    {
        private const int DEFAULT_MIN_THREADS = 1000;

        /// <summary>
        /// Forces a minimum number of threads in Kestrel to work around poor autoscaling performance during CPU spikes. As of .NET 6.0.9, Kestrel's autoscaler
        /// won't increase the limit until a CPU spike has been over for 500ms, and then increases by only 1 thread per 500ms. AxShare's active threads can spike in the
        /// hundreds in under 200ms, causing memory limit errors and 502 errors. Setting a generous minimum to prevent this.
        /// </summary>
        private static void UpdateMinThreads()
        {
            // A value that does not parse, or is missing, keeps 1000. Any parsed integer is used
            // as given, including zero or negative, and SetMinThreads then decides.
            int minThreadCount = DEFAULT_MIN_THREADS;
            if (int.TryParse(Environment.GetEnvironmentVariable("MIN_KESTREL_THREAD_COUNT"), out var value))
            {
                minThreadCount = value;
            }

            ThreadPool.GetMinThreads(out var currentThreadCount, out var currentIocpCount);
            if (currentThreadCount != minThreadCount)
            {
                Console.WriteLine($"Current min thread count is {currentThreadCount}, desired is {minThreadCount}.");
                // The IOCP minimum is passed back unchanged, so only the worker-thread minimum
                // moves.
                if (ThreadPool.SetMinThreads(minThreadCount, currentIocpCount))
                {
                    Console.WriteLine($"Successfully set min thread count to {minThreadCount}.");
                }
                else
                {
                    Console.WriteLine($"Failed to set min thread count to {minThreadCount}, current value is {currentThreadCount}.");
                }
            }
        }

        /// <summary>
        /// Only "true" or "false" (any case) parse, so any other CI value counts as not CI.
        /// </summary>
        static bool IsCI = bool.TryParse(Environment.GetEnvironmentVariable("CI"), out var isContinuousIntegration) && isContinuousIntegration;

        public static async Task Main(string[] args)
        {
            if (UtilHostHelper.ShouldRunUtils(args))
            {
                await UtilHostHelper.Run(args);
            }
            else
            {
                // Thread minimums are raised before the host is built, so startup and first
                // requests already benefit.
                UpdateMinThreads();
                var builder = CreateApp(args);
                await builder.RunAsync();
            }
        }

        public static WebApplication CreateApp(string[] args)
        {
            // Compute this once early so it is consistent across the whole method
            bool isWindowsService = Array.Exists(args, arg => arg == "--service") &&
                                    !System.Diagnostics.Debugger.IsAttached;

            // Remove "--service" from args before passing to CreateBuilder so
            // UseWindowsService() / AddWindowsService() is the sole mechanism detecting service mode.
            if (isWindowsService)
            {
                // Every "--service" occurrence is removed. Under a debugger it is kept, since
                // isWindowsService is false.
                args = [..args.Where(arg => arg != "--service")];
            }

            var builder = WebApplication.CreateBuilder(args);

            builder.Services.AddWindowsService();

            // For on-prem mode, inserting only if the file exists:
            // https://andrewlock.net/exploring-the-dotnet-6-preview-configuration-improvements/	
            builder.Configuration.AddSafeJsonFile("customsettings.json", optional: true, 
                reloadOnChange: !IsCI,
                success: () =>
                    {
                        // A successful reload clears the error recorded by an earlier failed load.
                        JsonLoadExceptionHolder.JsonLoadException = null;
                    },
                error: ex =>
                {
                    // log any errors that occur when reloading the JSON file
                    Log.Error(ex);
                    // The last load error is kept for other code to read until a later successful
                    // reload.
                    JsonLoadExceptionHolder.JsonLoadException = ex;
                });

            // Check for the existence of the DB settings and load the config for the correct DB if found.
            builder.Configuration.AddOnPremDbConfig();
            builder.Configuration.AddAwsAppConfig();

            // Make sure we're NOT watching for config changes, since they are no-ops and could possibly lead to issues.
            if (IsCI)
            {
                // The DB and AppConfig sources are added after customsettings.json, so this loop
                // also disables reload on any file sources they added.
                foreach (var source in builder.Configuration.Sources)
                {
                    if (source is FileConfigurationSource fileSource)
                    {
                        fileSource.ReloadOnChange = false;
                    }
                }
            }

            // https://github.com/NLog/NLog.Web/wiki/Getting-started-with-ASP.NET-Core-6
            // https://andrewlock.net/nlog-5-deep-dive-adding-nlog-to-aspnetcore-applications/
            // https://github.com/NLog/NLog.Web/wiki/Migration-to-NLog-4.5
            // https://github.com/NLog/NLog.Extensions.Logging/wiki/NLog-configuration-with-appsettings.json
            builder.Host.UseNLog();

            // https://stackoverflow.com/questions/68722302/asp-net-core-web-app-how-to-increase-body-maximum-size-for-both-kestrel-and-ii
            // https://learn.microsoft.com/en-us/aspnet/core/fundamentals/servers/kestrel/options?view=aspnetcore-6.0#kestrel-limits
            // https://learn.microsoft.com/en-us/aspnet/core/host-and-deploy/iis/?view=aspnetcore-7.0#configure-the-server-header-and-max-request-body-size-limit
            // https://github.com/dotnet/AspNetCore.Docs/blob/a9ffe031c82fa4b2d224c8381af66b323b53a34c/aspnetcore/fundamentals/servers/kestrel/includes/kestrel-limits8.cs#L4-L18
            // https://andrewlock.net/other-ways-to-set-the-maximum-request-body-size-aspnetcore/
            builder.WebHost.UseKestrel(ConfigureKestrel);

            builder.AddServiceDefaults();

            var startup = new Startup(builder.Environment, builder.Configuration);

            startup.ConfigureServices(builder.Services);

            var app = builder.Build();

            startup.Configure(app, app.Environment);

            return app;
        }

        private static void ConfigureKestrel(WebHostBuilderContext builderContext, KestrelServerOptions options)
        {
            // Server-header suppression is set before Configure, so a Kestrel section could still
            // override it.
            options.AddServerHeader = false;
            var kestSection = builderContext.Configuration.GetSection("Kestrel");
            options.Configure(kestSection);

            // Explicitly configuring the Kestrel limits since appsettings.json parsing sometimes 
            // fails to do it reliably in .NET 8.0.8,  and we care especially about MaxRequestBodySize
            // which impacts some AWS AxShare customers' publishing.
            bool hasSetMaxRequestBodySize = false;
            var limits = kestSection.GetSection("Limits");
            if (limits != null)
            {
                // Binds the section into a throwaway options object so only the limits named in
                // config are copied. Unnamed limits on the real options stay at their defaults.
                var currentOptions = new KestrelServerOptions();
                kestSection.Bind(currentOptions);

                var configProps = limits.GetChildren();

                var propertiesToSet = typeof(KestrelServerLimits).GetProperties()
                    .Where(p => p.CanWrite && configProps.Any(c => c.Key.Equals(p.Name, StringComparison.OrdinalIgnoreCase)));

                foreach (var prop in propertiesToSet)
                {
                    var sourceValue = prop.GetValue(currentOptions.Limits);
                    prop.SetValue(options.Limits, sourceValue);

                    if (prop.Name.Equals("MaxRequestBodySize"))
                        hasSetMaxRequestBodySize = true;
                }
            }

            // The configured MaxFileSize is used only when the Kestrel limits section does not
            // name MaxRequestBodySize.
            if (!hasSetMaxRequestBodySize && AxConfig.Current != null)
            {
                options.Limits.MaxRequestBodySize = AxConfig.Current.MaxFileSize;
            }
        }
    }
}
