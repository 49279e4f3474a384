/*
 * Writes activity events to a DynamoDB table whose name comes from configuration and reads them
 * back per filesystem. A write copies an ActivityEvent into the DynamoEvent shape, keyed by
 * filesystem id and timestamp. A read starts one query per filesystem, asking for newest first
 * with optional exclusive tick bounds. The results are merged into ActivityEvent objects, which
 * are re-sorted globally before the count cap is applied. Each call builds its own DynamoDB
 * context from the AwsHelpers client.
 */
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.DocumentModel;
using ValdeRo.Config;
using ValdeRo.Model.NH;

namespace zalledor.Services;

/// <summary>
/// Storage shape: the hash key groups rows by filesystem and the range key orders them by time
/// within it.
/// </summary>
[DynamoDBTable("CloudEvents")]
class DynamoEvent
{
    [DynamoDBHashKey]
    public Guid FilesystemId { get; set; }

    /// <summary>
    /// The timestamp goes through TimestampConverter, and the query filters below compare it
    /// against tick counts.
    /// </summary>
    [DynamoDBRangeKey(typeof(TimestampConverter))]
    public DateTime Timestamp { get; set; }
    
    [DynamoDBProperty]
    public required string Shortcut { get; set; }

    [DynamoDBProperty]
    public ActivityEvent.EventType Type { get; set; }

    /// <summary>
    /// EventData is stored through MapJsonConverter rather than as a plain string attribute.
    /// </summary>
    [DynamoDBProperty(typeof(MapJsonConverter))]
    public string EventData { get; set; }
}

public class DynamoActivityEventStore : IActivityEventStore
{
    public Task LogEvent(ActivityEvent eventToLog)
    {
        DynamoEvent newEvent = new DynamoEvent()
        {
            FilesystemId = eventToLog.FilesystemId,
            Timestamp = eventToLog.Timestamp,
            Shortcut = eventToLog.Shortcut,
            Type = eventToLog.Type,
            EventData = eventToLog.EventData
        };

        var dynamoClient = AwsHelpers.DynamoDbClient();
        // The factory hands back the same client instance each time it is invoked.
        var context = new DynamoDBContextBuilder().WithDynamoDBClient(() => dynamoClient).Build();
        var putConfig = new SaveConfig()
        {
            OverrideTableName = AxConfig.Current.ActivityFeedDynamoTable
        };

        return context.SaveAsync(newEvent, putConfig);
    }

    public async Task<IList<ActivityEvent>> GetEventsForFilesystem(IEnumerable<Filesystem> filesystems, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate)
    {
        // One pending query per filesystem, collected so they can all run before a single await.
        List<Task<List<DynamoEvent>>> queryTasks = new();

        var client = AwsHelpers.DynamoDbClient();
        var context = new DynamoDBContextBuilder().WithDynamoDBClient(() => client).Build();

        foreach (var fs in filesystems)
        {
            QueryFilter filter = new QueryFilter();
            filter.AddCondition("FilesystemId", QueryOperator.Equal, fs.Id);

            if (lessThanDate != null && greaterThanDate != null)
            {
                // Between is inclusive, so shift each tick bound by one to keep both exclusive.
                filter.AddCondition("Timestamp", QueryOperator.Between, greaterThanDate.Value.Ticks + 1, lessThanDate.Value.Ticks - 1);
            }
            else if (lessThanDate != null)
            {
                // Only an upper bound: ticks strictly below lessThanDate.
                filter.AddCondition("Timestamp", QueryOperator.LessThan, lessThanDate.Value.Ticks);
            }
            else if (greaterThanDate != null)
            {
                filter.AddCondition("Timestamp", QueryOperator.GreaterThan, greaterThanDate.Value.Ticks);
            }

            var queryConfig = new QueryOperationConfig()
            {
                BackwardSearch = true,
                Select = SelectValues.Count,
                Filter = filter
            };

            if (numberOfItems >= 0)
            {
                // The limit applies per filesystem, not to the combined result.
                queryConfig.Limit = numberOfItems;
            }

            FromQueryConfig fromQueryConfig = new FromQueryConfig()
            {
                OverrideTableName = AxConfig.Current.ActivityFeedDynamoTable
            };

            var results = context.FromQueryAsync<DynamoEvent>(queryConfig, fromQueryConfig);
            // Each filesystem contributes one page through GetNextSetAsync, and the task is
            // started here without being awaited.
            queryTasks.Add(results.GetNextSetAsync());
        }

        var activityList = new List<ActivityEvent>();

        // Awaits all filesystem queries together; a failure in any one faults the whole call.
        var allResults = await Task.WhenAll(queryTasks);
        foreach (var resultList in allResults)
        { 
            foreach (var result in resultList)
            {
                // Rows carry no Id of their own, so every rebuilt event gets Guid.Empty.
                var activityEvent = new ActivityEvent(
                    result.FilesystemId,
                    result.Type,
                    result.EventData,
                    result.Shortcut,
                    result.Timestamp)
                {
                    Id = Guid.Empty
                };

                activityList.Add(activityEvent);
            }
        }

        // Per-filesystem results are merged, re-sorted newest first, then capped. With three
        // filesystems and numberOfItems 10, up to 30 candidates are gathered and the 10 newest are
        // returned. A negative count returns them all.
        return activityList.OrderByDescending(actEvent => actEvent.Timestamp).Take(numberOfItems >= 0 ? numberOfItems : activityList.Count).ToList();
    }
}
