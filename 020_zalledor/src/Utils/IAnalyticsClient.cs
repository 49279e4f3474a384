/*
 * Declares one asynchronous send of an analytics event, cancellable through an optional token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public interface IAnalyticsClient
    {
        Task SendAnalyticsAsync(Services.AnalyticsEvent payload, CancellationToken stoppingToken = default);
    }
}
