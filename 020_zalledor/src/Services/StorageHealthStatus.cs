/*
 * Polls the ECS task metadata endpoint every 60 seconds for ephemeral storage figures and feeds
 * them to StorageHealthStatus, which turns the readings into a healthy flag with hysteresis. The
 * service receives the StorageHealthStatus instance through its constructor, so whoever reads
 * IsHealthy from that instance sees its updates.
 */
using System.Text.Json.Nodes;
using ValdeRo.Config;
using ValdeRo.Utility;
using Microsoft.Extensions.Hosting;

namespace zalledor.Services;

/// <summary>
/// Checks ECS Metadata Resource for s/f diskspace.
/// <see href="https://docs.aws.amazon.com/AmazonECS/latest/developerguide/task-metadata-endpoint-v4-fargate.html#task-metadata-endpoint-v4-fargate-response-task-stats"/>
/// </summary>
public class StorageHealthStatus
{
    /// <summary>
    /// The counter moves between -2 and 2 and starts at 1, so the status is healthy before any
    /// reading and one bad reading makes it unhealthy. From 2, two bad readings are needed (2, 1,
    /// 0); from -2, three good readings are needed (-2, -1, 0, 1).
    /// </summary>
    private int _GoodHealthCounter = 1;

    public bool IsHealthy => _GoodHealthCounter > 0;

    public void UpdateStorageMetrics(long reservedMb, long utilizedMb)
    {
        var free = reservedMb - utilizedMb;
        // Free space equal to the minimum counts as bad. Example: reserved 20000 and utilized
        // 19000 give free 1000; with a minimum of 500 the counter rises, with a minimum of 1000 it
        // falls.
        if (free > AxConfig.Current.MinFreeDiskSpaceMb)
        {
            if (_GoodHealthCounter < 2)
            {
                _GoodHealthCounter++;
            }
        }
        else
        {
            if (_GoodHealthCounter > -2)
            {
                _GoodHealthCounter--;
            }
        }
        Log.Info($"StorageHealthStatus Reserved {reservedMb}. Utilized {utilizedMb}. GoodHealthCounter {_GoodHealthCounter}");
    }
}

public class StorageHealthService: BackgroundService
{
    private readonly IHttpClientFactory _ClientFactory;
    private readonly StorageHealthStatus _StorageHealthStatus;

    public StorageHealthService(IHttpClientFactory clientFactory, StorageHealthStatus storageHealthStatus)
    {
        _ClientFactory = clientFactory;
        _StorageHealthStatus = storageHealthStatus;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var ecsMetadataUri = Environment.GetEnvironmentVariable("ECS_CONTAINER_METADATA_URI_V4");
        if (string.IsNullOrEmpty(ecsMetadataUri))
        {
            // When the variable is unset, the loop never runs and IsHealthy stays true from the
            // starting counter.
            return;
        }
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
        // The first check comes one period after start, not at once. Cancellation during the wait
        // throws OperationCanceledException out of ExecuteAsync, and an exception thrown once
        // stopping has begun skips the catch filter.
        while (!stoppingToken.IsCancellationRequested && await timer.WaitForNextTickAsync(stoppingToken))
        {
            // An exception from the fetch or parse is logged and the next tick tries again.
            try
            {
                var client = _ClientFactory.CreateClient();
                var metadataString = await client.GetStringAsync($"{ecsMetadataUri}/task");
                var metadataJson = JsonNode.Parse(metadataString);
                var ephemeralStorageMetrics = metadataJson?["EphemeralStorageMetrics"];
                // When the metrics block is absent, nothing is recorded and the counter stays
                // unchanged.
                if (ephemeralStorageMetrics != null) // Should not be null for Windows 1.7+ or Linux 1.4+
                {
                    // A missing field reads as 0; if both are missing, free is 0 and the reading
                    // counts as bad unless the minimum is negative.
                    long reserved = (long?) ephemeralStorageMetrics["Reserved"] ?? 0;
                    long utilized = (long?) ephemeralStorageMetrics["Utilized"] ?? 0;
                    _StorageHealthStatus.UpdateStorageMetrics(reserved, utilized);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                Log.Info($"StorageHealthStatus check failed: {ex.Message}");
            }
        }
    }
}
