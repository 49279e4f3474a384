/*
 * Builds a generic host that runs MainHostService, taking host settings from ASPNETCORE_-prefixed
 * environment variables and the command line. It runs as a service unless a debugger is attached
 * or --console is passed, in which case it runs as a console app.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace BelriRen
{
    static class Program
    {
        public static bool IsService { get; private set; }
        static async Task Main(string[] args)
        {
            // IsService also decides where MainHostService looks for appsettings.json.
            IsService = !System.Diagnostics.Debugger.IsAttached && !args.Contains("--console");
            var builder = new HostBuilder()
                        .ConfigureHostConfiguration(configHost =>
                        {
                            configHost.AddEnvironmentVariables(prefix: "ASPNETCORE_");
                            configHost.AddCommandLine(args);
                        })
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<MainHostService>();
                });
            if (IsService)
            {
                await builder.RunAsServiceAsync();
            }
            else
            {
                await builder.RunConsoleAsync();
            }
        }
    }
}
