/*
 * Runs once as a maintenance job that removes soft-deleted documents from all search indices and
 * then stops the host. A document matches when DeletedOn exists and lies within a window counted
 * back from now: at least MinAgeDays old and, if MaxAgeDays is set, younger than that. In dry-run
 * mode, matching documents are only fetched and their ages re-checked against the same window.
 * Otherwise a delete-by-query is started as a server-side task, which is polled every second until
 * it finishes or fails. Cleanup and DryRunCleanup build identical filters, so any change to one
 * query must be copied to the other.
 */
using Quaratia.Cloud.Search.Shared.Config;
using Quaratia.Cloud.Search.Shared.Model;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Maintenance;
public class IndexCleanup : BackgroundService
{
    readonly IOpenSearchClient _Client;
    readonly IOptions<CleanupConfig> _CleanupOptions;
    readonly ILogger<IndexCleanup> _Logger;
    readonly IHostApplicationLifetime _Lifetime;
    public IndexCleanup(
        IOpenSearchClient client,
        IOptions<CleanupConfig> cleanupOptions,
        ILogger<IndexCleanup> logger,
        IHostApplicationLifetime lifetime)
    {
        _Client = client;
        _CleanupOptions = cleanupOptions;
        _Logger = logger;
        _Lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _Logger.LogInformation("Starting cleanup job");

        // There is no default minimum age, so a missing MinAgeDays stops the host without deleting
        // anything.
        if(!_CleanupOptions.Value.MinAgeDays.HasValue)
        {
            _Logger.LogError("MinAgeDays is not set, skipping cleanup");
            _Lifetime.StopApplication();
            return;
        }

        if(_CleanupOptions.Value.DryRun)
        {
            await DryRunCleanup(_CleanupOptions.Value.MinAgeDays.Value, _CleanupOptions.Value.MaxAgeDays, stoppingToken, _CleanupOptions.Value.DryRunSize);
        }
        else
        {
            var taskId = await Cleanup(_CleanupOptions.Value.MinAgeDays.Value, _CleanupOptions.Value.MaxAgeDays, stoppingToken);
            // Null means starting the task failed and was already logged, so polling is skipped
            // and the host stops.
            if(taskId != null)
            {
                // Task.Delay throws once stoppingToken is cancelled, so cancellation ends polling
                // with an exception instead of the completion log.
                while (!stoppingToken.IsCancellationRequested)
                {
                    var taskInfo = await _Client.Tasks.GetTaskAsync(taskId, null, stoppingToken);
                    // An invalid status response only ends polling; this code sends no cancel
                    // request for the server-side task.
                    if(!taskInfo.IsValid)
                    {
                        _Logger.LogError("Cleanup task {taskId} failed: {debug}", taskId, taskInfo.DebugInformation);
                        break;
                    }
                    if(taskInfo.Completed)
                    {
                        var deleted = taskInfo.Task.Status.Deleted;
                        _Logger.LogInformation("Cleanup task {taskId} completed, deleted {count} documents", taskId, deleted);
                        break;
                    }
                    _Logger.LogInformation("Cleanup task {taskId} not completed, waiting", taskId);
                    await Task.Delay(1000, stoppingToken);
                }
            }
        }

        _Logger.LogInformation("Cleanup job completed, shutting down");
        _Lifetime.StopApplication();
    }

    private async Task<string?> Cleanup(int minAgeDays, int? maxAgeDays, CancellationToken cancellationToken)
    {
        // The bounds are date-math strings evaluated by the server: with minAgeDays 30 and
        // maxAgeDays 90, DeletedOn must lie in (now-90d, now-30d]. When MaxAgeDays is unset, lower
        // is null.
        var upper = $"now-{minAgeDays}d";
        var lower = maxAgeDays == null ? null : $"now-{maxAgeDays.Value}d";
        
        
        // Conflicts.Proceed keeps going past version conflicts instead of aborting, and
        // WaitForCompletion(false) returns a task id at once instead of blocking until the
        // deletion is done.
        var response = await _Client.DeleteByQueryAsync<OpensearchDocument>(r => r
            .Index(Indices.Index(OpensearchDocument.ALL_INDICES))
            .Conflicts(Conflicts.Proceed)
            .WaitForCompletion(false)
            .Query(q => q
                .Bool(b => b
                    .Filter( 
                        f => f.Exists(e=>e.Field(d => d.DeletedOn)),
                        f => f.DateRange(a => a
                            .Field(d => d.DeletedOn)
                            .LessThanOrEquals(upper)
                            .GreaterThan(lower)
                        )
                    )
                )
            ),
            cancellationToken
        );
        // Any reported failure counts as failure of the whole request, so no task id is returned.
        if(!response.IsValid || response.Failures.Count > 0)
        {
            _Logger.LogError("Failed to cleanup indices: {failures}: {debug}", response.Failures.Count, response.DebugInformation);
            return null;
        }
        _Logger.LogInformation("Started cleanuptask {taskId}s", response.Task.FullyQualifiedId);
        return response.Task.FullyQualifiedId;
    }

    private async Task DryRunCleanup(int minAgeDays, int? maxAgeDays, CancellationToken cancellationToken, int dryRunSize)
    {
        var upper = $"now-{minAgeDays}d";
        var lower = maxAgeDays == null ? null : $"now-{maxAgeDays.Value}d";
        _Logger.LogInformation("Dry Run: cleanup for {minAgeDays} days to {maxAgeDays} days, max {dryRunSize} documents", minAgeDays, maxAgeDays, dryRunSize);

        // Only the first dryRunSize hits are fetched, so the counts below cover at most that many
        // documents, not every match.
        var searchResponse = await _Client.SearchAsync<OpensearchDocument>(r => r
            .Index(Indices.Index(OpensearchDocument.ALL_INDICES))
            .Size(dryRunSize)
            .Query(q => q
                .Bool(b => b
                    .Filter( 
                        f => f.Exists(e=>e.Field(d => d.DeletedOn)),
                        f => f.DateRange(a => a
                            .Field(d => d.DeletedOn)
                            .LessThanOrEquals(upper)
                            .GreaterThan(lower)
                        )
                    )
                )
            ),
            cancellationToken
        );
        if(!searchResponse.IsValid)
        {
            _Logger.LogError("Dry Run: failed to find documents for deletion: {debug}", searchResponse.DebugInformation);
            return;
        }
        _Logger.LogInformation("Dry Run: found {count} documents for deletion", searchResponse.Documents.Count);
        var successCount = 0;
        var noDeletionTimestampCount = 0;
        var outOfRangeCount = 0;

        foreach (var hit in searchResponse.Documents)
        {
            // Age is recomputed from the local UTC clock to cross-check the server's filter; a
            // null DeletedOn gives a null age.
            var ageInDays = (DateTime.UtcNow - hit.DeletedOn)?.TotalDays;
            if(ageInDays == null)
            {
                noDeletionTimestampCount++;
                _Logger.LogError("Dry Run: document {index}:{id} has no deletion timestamp!", hit.TargetIndex, hit.Id);
            }
            else if(ageInDays < minAgeDays || (maxAgeDays.HasValue && ageInDays > maxAgeDays.Value))
            {
                // Reached when the local age is below minAgeDays or above maxAgeDays; with 30 and
                // 90, a document 12.5 days old lands here.
                outOfRangeCount++;
                _Logger.LogError("Dry Run: document {index}:{id} is not within the age range of {minAgeDays} to {maxAgeDays} days!", hit.TargetIndex, hit.Id, minAgeDays, maxAgeDays);
            }
            else
            {
                successCount++;
                _Logger.LogInformation("Dry Run: document {index}:{id} will be deleted; deleted on {deletedOn}", hit.TargetIndex, hit.Id, hit.DeletedOn);
            }
        }
        // The three counts add up to the number of documents fetched.
        _Logger.LogInformation("Dry Run: success count: {successCount}, no deletion timestamp count: {noDeletionTimestampCount}, out of range count: {outOfRangeCount}", successCount, noDeletionTimestampCount, outOfRangeCount);
    }
}
