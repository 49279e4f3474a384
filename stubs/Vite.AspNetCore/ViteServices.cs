// Stands in for the Vite.AspNetCore package, which is not served here. Only what zalledor calls:
// AddViteServices with its options, IViteDevServerStatus.ServerUrl, and UseViteDevelopmentServer,
// which hands requests to a Vite dev server that is already running (this stand-in starts no dev
// server, so Server.AutoRun, PackageDirectory, PackageManager and ScriptName are only kept) and
// lets the request go on when that server does not answer it.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Vite.AspNetCore
{
    public class ViteOptions
    {
        /// <summary>The public base path the built assets are served under, e.g. "/app/".</summary>
        public string Base { get; set; }

        public ViteServerOptions Server { get; set; } = new ViteServerOptions();
    }

    public class ViteServerOptions
    {
        public bool AutoRun { get; set; }
        public bool Https { get; set; }
        public int Port { get; set; } = 5173;
        public string Host { get; set; } = "localhost";
        public string PackageDirectory { get; set; }
        public string PackageManager { get; set; } = "npm";
        public string ScriptName { get; set; } = "dev";
    }

    public interface IViteDevServerStatus
    {
        /// <summary>Base URL of the dev server, e.g. "https://localhost:8080".</summary>
        string ServerUrl { get; }
    }

    internal class ViteDevServerStatus : IViteDevServerStatus
    {
        public ViteDevServerStatus(IOptions<ViteOptions> options)
        {
            var server = options.Value.Server;
            ServerUrl = $"{(server.Https ? "https" : "http")}://{server.Host}:{server.Port}";
        }

        public string ServerUrl { get; }
    }

    public static class ViteServiceCollectionExtensions
    {
        public static IServiceCollection AddViteServices(this IServiceCollection services, Action<ViteOptions> configure)
        {
            services.Configure(configure);
            services.AddSingleton<IViteDevServerStatus, ViteDevServerStatus>();
            services.AddHttpClient(nameof(ViteDevServerStatus));
            return services;
        }
    }

    public static class ViteApplicationBuilderExtensions
    {
        /// <summary>
        /// With useMiddleware, each request is first sent to the dev server; its answer is copied
        /// back unless it is 404 or the server cannot be reached, in which case the request goes on.
        /// </summary>
        public static IApplicationBuilder UseViteDevelopmentServer(this IApplicationBuilder app, bool useMiddleware)
        {
            if (!useMiddleware)
            {
                return app;
            }

            var status = app.ApplicationServices.GetRequiredService<IViteDevServerStatus>();
            var clientFactory = app.ApplicationServices.GetRequiredService<IHttpClientFactory>();
            return app.Use(async (context, next) =>
            {
                if (!await TryProxyAsync(context, status.ServerUrl, clientFactory.CreateClient(nameof(ViteDevServerStatus))))
                {
                    await next(context);
                }
            });
        }

        private static async Task<bool> TryProxyAsync(HttpContext context, string serverUrl, HttpClient client)
        {
            var request = context.Request;
            var target = new Uri(serverUrl + request.PathBase + request.Path + request.QueryString);
            using var message = new HttpRequestMessage(new HttpMethod(request.Method), target);
            foreach (var header in request.Headers.Where(h => !h.Key.Equals("Host", StringComparison.OrdinalIgnoreCase)))
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
            }

            HttpResponseMessage response;
            try
            {
                response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
            }
            catch (HttpRequestException)
            {
                return false;
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return false;
                }

                context.Response.StatusCode = (int)response.StatusCode;
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                {
                    context.Response.Headers[header.Key] = header.Value.ToArray();
                }
                context.Response.Headers.Remove("transfer-encoding");
                await response.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
                return true;
            }
        }
    }
}
