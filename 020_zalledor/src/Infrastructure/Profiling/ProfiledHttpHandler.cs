using StackExchange.Profiling;

namespace zalledor.Infrastructure.Profiling;

/// <summary>
/// Records each outgoing HTTP request as an "http" timing of the current MiniProfiler (method and
/// URL); without a running profiler the request just passes through.
/// </summary>
public class ProfiledHttpHandler : DelegatingHandler
{
    public ProfiledHttpHandler(HttpMessageHandler innerHandler) : base(innerHandler)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (MiniProfiler.Current.CustomTiming("http", request.RequestUri?.ToString(), request.Method.Method))
        {
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
