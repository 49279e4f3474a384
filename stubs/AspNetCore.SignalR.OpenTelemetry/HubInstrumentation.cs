// Stands in for the AspNetCore.SignalR.OpenTelemetry package, which is not served here.
// AddHubInstrumentation adds a hub filter that wraps each hub method call in an Activity of the
// "AspNetCore.SignalR.OpenTelemetry" source, named "Hub/Method", marked failed when the call throws.
// A tracer that listens to that source (OpenTelemetry's AddSource) records them.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace AspNetCore.SignalR.OpenTelemetry
{
    public static class HubInstrumentationExtensions
    {
        public static ISignalRServerBuilder AddHubInstrumentation(this ISignalRServerBuilder builder)
        {
            builder.Services.AddSingleton<HubInstrumentationFilter>();
            builder.Services.Configure<HubOptions>(options => options.AddFilter<HubInstrumentationFilter>());
            return builder;
        }
    }

    public class HubInstrumentationFilter : IHubFilter
    {
        private static readonly ActivitySource _Source = new ActivitySource("AspNetCore.SignalR.OpenTelemetry");

        public async ValueTask<object> InvokeMethodAsync(HubInvocationContext invocationContext, Func<HubInvocationContext, ValueTask<object>> next)
        {
            var hubName = invocationContext.Hub.GetType().Name;
            using var activity = _Source.StartActivity($"{hubName}/{invocationContext.HubMethodName}", ActivityKind.Server);
            activity?.SetTag("rpc.system", "signalr");
            activity?.SetTag("rpc.service", hubName);
            activity?.SetTag("rpc.method", invocationContext.HubMethodName);
            try
            {
                return await next(invocationContext);
            }
            catch (Exception ex)
            {
                activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
                throw;
            }
        }
    }
}
