/*
 * Consumes analytics events from a shared channel and sends each one to the analytics client, one
 * at a time, until the host stops the service. A failed send is logged and skipped, while
 * cancellation ends the loop and is logged as a stop.
 */
using System.Threading.Channels;
using zalledor.Utils;

namespace zalledor.Services;

public class AnalyticsBackgroundService(ILogger<AnalyticsBackgroundService> logger, Channel<AnalyticsEvent> channel, IAnalyticsClient analyticsClient) : BackgroundService
{
    private readonly Channel<AnalyticsEvent> _Channel = channel;
    private readonly IAnalyticsClient _AnalyticsClient = analyticsClient;
    private readonly ILogger<AnalyticsBackgroundService> _Logger = logger;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _Logger.LogInformation("Analytics background service started");
        try
        {
            await Run(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            _Logger.LogInformation("Analytics background service service stopped");
        }
        catch (Exception exc)
        {
            _Logger.LogError(exc, "Analytics background service service error");
        }
    }

    public async Task Run(CancellationToken stoppingToken)
    {
        // The loop ends normally once the writer completes the channel and it is drained.
        // Cancellation throws instead of returning false.
        while (await _Channel.Reader.WaitToReadAsync(stoppingToken))
        {
            AnalyticsEvent p = await _Channel.Reader.ReadAsync(stoppingToken);
            try
            {
                await _AnalyticsClient.SendAnalyticsAsync(p, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it leaves the loop and ExecuteAsync logs a stop,
                // instead of being logged as a failed event.
                throw;
            }
            catch (Exception e)
            {
                // Any other send failure drops only this event and the loop keeps reading.
                _Logger.LogError(e, "Failed to send analytics event {event}", p.Event);
            }
        }
    }
}
