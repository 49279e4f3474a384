using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace BelriRen
{
    public static class ServiceHostExtensions
    {
        /// <summary>
        /// Runs the host with the Windows service lifetime when the service control manager started
        /// the process; anywhere else it runs with the console lifetime.
        /// </summary>
        public static Task RunAsServiceAsync(this IHostBuilder hostBuilder, CancellationToken cancellationToken = default)
        {
            return hostBuilder.UseWindowsService().Build().RunAsync(cancellationToken);
        }
    }
}
