/*
 * Records activity events and reads back the newest ones for a set of filesystems, routing both
 * through whichever IActivityEvents backend the store is built with. EmptyActions discards writes
 * and returns no events. DbActions saves and queries ActivityEvent rows through the NHibernate
 * session. DynamoActions ignores the session and copies events into DynamoEvent items in a
 * DynamoDB table. DynamoEvent keys each item by filesystem and timestamp, and two property
 * converters turn the timestamp into a numeric tick count and the event data JSON into a DynamoDB
 * map, and back again. The database and DynamoDB backends return at most the requested count,
 * newest first, across all the filesystems asked for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DataModel;
using Amazon.DynamoDBv2.DocumentModel;
using ValdeRo.Config;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using Document = Amazon.DynamoDBv2.DocumentModel.Document;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A thin front over an IActivityEvents backend. Every call is forwarded unchanged, so swapping
    /// the backend changes storage without changing callers.
    /// </summary>
    public class ActivityEventStore
    {
        private readonly IActivityEvents _provider;

        public ActivityEventStore(IActivityEvents provider)
        {
            _provider = provider;
        }

        public Task LogEvent(ActivityEvent eventToLog, ISession session)
        {
            return _provider.LogEvent(eventToLog, session);
        }

        /// <summary>
        /// Wraps the single id in a one-element list so the backend only needs the multi-filesystem
        /// query. numberOfEvents defaults to 100, and both date bounds are strict in the backends
        /// that apply them.
        /// </summary>
        public Task<IList<ActivityEvent>> GetEventsForFilesystem(Guid filesystemId, ISession session, int numberOfEvents = 100, DateTime? lessThanDate = null, DateTime? greaterThanDate = null)
        {
            return _provider.GetEventsForFilesystems(new List<Guid> {filesystemId}, session, numberOfEvents,
                lessThanDate, greaterThanDate);
        }

        public Task<IList<ActivityEvent>> GetEventsForFilesystems(IList<Guid> filesystemIds, ISession session, int numberOfEvents = 100, DateTime? lessThanDate = null, DateTime? greaterThanDate = null)
        {
            return _provider.GetEventsForFilesystems(filesystemIds, session, numberOfEvents, lessThanDate, greaterThanDate);
        }
    }
    
    /// <summary>
    /// Item shape for the activity table: FilesystemId is the partition key and Timestamp the sort
    /// key, so each filesystem's events are kept ordered by time. Every save and query in
    /// DynamoActions replaces the table name given here with OverrideTableName from configuration.
    /// </summary>
    [DynamoDBTable("CloudEvents")]
    internal class DynamoEvent
    {
        [DynamoDBHashKey]
        public Guid FilesystemId { get; set; }
        /// <summary>
        /// Stored through TimestampConverter as a numeric tick count, which is why range conditions
        /// in queries compare against DateTime.Ticks values.
        /// </summary>
        [DynamoDBRangeKey(typeof(TimestampConverter))]
        public DateTime Timestamp { get; set; }
        
        [DynamoDBProperty]
        public string Shortcut { get; set; }
        
        [DynamoDBProperty]
        public ActivityEvent.EventType Type { get; set; }
        
        /// <summary>
        /// Held in memory as a JSON string but written as a DynamoDB map through MapJsonConverter,
        /// so the value must be JSON that Document.FromJson accepts.
        /// </summary>
        [DynamoDBProperty(typeof(MapJsonConverter))]
        public string EventData { get; set; }
    }

    /// <summary>
    /// A backend that stores nothing. Every argument is ignored, reads complete at once with an
    /// empty list, and writes complete at once without keeping the event.
    /// </summary>
    public class EmptyActions : IActivityEvents
    {
        private static readonly IList<ActivityEvent> _emptyList = new List<ActivityEvent>();
        
        public Task<IList<ActivityEvent>> GetEventsForFilesystems(IList<Guid> filesystemIds, ISession session, int numberOfItems, DateTime? lessThanDate, DateTime? moreThanDate)
        {
            return Task.FromResult(_emptyList);
        }

        public Task LogEvent(ActivityEvent eventToLog, ISession session)
        {
            return Task.CompletedTask;
        }
    }
    
    /// <summary>
    /// A backend that keeps events as ActivityEvent rows in the relational database through the
    /// caller's NHibernate session.
    /// </summary>
    public class DbActions : IActivityEvents
    {
        public Task LogEvent(ActivityEvent eventToLog, ISession session)
        {
            return session.SaveAsync(eventToLog);
        }

        public Task<IList<ActivityEvent>> GetEventsForFilesystems(IList<Guid> filesystemIds, ISession session, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate = null)
        {
            // Events for all requested filesystems are read in one query. Each given bound is
            // strict, so an event exactly at lessThanDate or greaterThanDate is left out.
            var query = session.QueryOver<ActivityEvent>()
                .WhereRestrictionOn(actEvent => actEvent.FilesystemId).IsIn(filesystemIds.ToList());
            if (lessThanDate.HasValue)
            {
                query = query.Where(actEvent => actEvent.Timestamp < lessThanDate);
            }

            if (greaterThanDate.HasValue)
            {
                query = query.Where(actEvent => actEvent.Timestamp > greaterThanDate);
            }
            // The limit applies to the combined result: with two filesystems and numberOfItems
            // 100, the 100 newest events of both together are returned, not 100 from each.
            return query.OrderBy(actEvent => actEvent.Timestamp).Desc.Take(numberOfItems).ListAsync();
        }
    }
    
    /// <summary>
    /// A backend that writes to and reads from DynamoDB. The NHibernate session argument is
    /// accepted for the interface but not used.
    /// </summary>
    public class DynamoActions : IActivityEvents
    {
        public Task LogEvent(ActivityEvent eventToLog, ISession session)
        {
            // Only these five fields are copied, so the event's Id is not stored in the item.
            var log = new DynamoEvent
            {
                FilesystemId = eventToLog.FilesystemId,
                Timestamp = eventToLog.Timestamp,
                Shortcut = eventToLog.Shortcut,
                Type = eventToLog.Type,
                EventData = eventToLog.EventData
            };
            // A new context over the configured client is created for each call.
            var dynamo = new DynamoDBContext(ValdeRo.Config.AwsHelpers.DynamoDbClient());
            
            var opConfig = new DynamoDBOperationConfig
            {
                OverrideTableName = AxConfig.Current.ActivityFeedDynamoTable
            };
            return dynamo.SaveAsync(log, opConfig);
        }

        /// <summary>
        /// Issues one query per filesystem, with all of them running concurrently, then merges
        /// their results in memory.
        /// </summary>
        public async Task<IList<ActivityEvent>> GetEventsForFilesystems(IList<Guid> filesystemIds, ISession session, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate)
        {
            var fetchTasks = new List<Task<List<DynamoEvent>>>();
            var dynamo = new DynamoDBContext(AwsHelpers.DynamoDbClient());
            foreach (var filesystemId in filesystemIds)
            {
                var queryFilter = new QueryFilter();
                queryFilter.AddCondition("FilesystemId",QueryOperator.Equal, filesystemId);
                // Bounds are tick counts, matching how TimestampConverter stores the sort key.
                // With greaterThanDate at 1000 ticks and lessThanDate at 2000 ticks, the condition
                // becomes Between 1001 and 1999, which is the same strict range DbActions uses.
                if (lessThanDate != null && greaterThanDate.HasValue)
                {
                    // Between is inclusive, so shift each tick bound by one to keep both exclusive.
                    queryFilter.AddCondition("Timestamp", QueryOperator.Between, greaterThanDate.Value.Ticks + 1, lessThanDate.Value.Ticks - 1);
                }
                else if (lessThanDate != null)
                {
                    queryFilter.AddCondition("Timestamp", QueryOperator.LessThan, lessThanDate.Value.Ticks);
                }
                else if (greaterThanDate.HasValue)
                {
                    queryFilter.AddCondition("Timestamp", QueryOperator.GreaterThan, greaterThanDate.Value.Ticks);                    
                }
                
                // BackwardSearch walks the sort key from newest to oldest. Limit caps each
                // filesystem's query at numberOfItems, which is enough for the final cut because
                // no single filesystem can contribute more than that.
                var deleteQueryConfig= new  QueryOperationConfig
                {
                    BackwardSearch = true,
                    Select = SelectValues.AllAttributes,
                    Filter = queryFilter,
                    Limit = numberOfItems,

                };
                var opConfig = new DynamoDBOperationConfig
                {
                    OverrideTableName = AxConfig.Current.ActivityFeedDynamoTable
                };
                var results = dynamo.FromQueryAsync<DynamoEvent>(deleteQueryConfig, opConfig);
                // Only the first page of each query is awaited; no further pages are requested.
                fetchTasks.Add(results.GetNextSetAsync());

            }
            var activityList = new List<ActivityEvent>();
            foreach (var events in await Task.WhenAll(fetchTasks))
            {
                foreach (var ev in events)
                {
                    var nEvent = new ActivityEvent(ev.FilesystemId, ev.Type, ev.EventData, ev.Shortcut,
                        ev.Timestamp);
                    nEvent.Id = Guid.Empty; // have to reset ids to gell nhibernate that nothing was really fetched
                    activityList.Add(nEvent);
                }
            }
            // Each filesystem's results are already newest first, but they interleave across
            // filesystems, so they are sorted together and cut again. Three filesystems with
            // numberOfItems 100 can yield up to 300 events, of which the 100 newest are returned.
            return activityList.OrderByDescending(actEvent => actEvent.Timestamp).Take(numberOfItems).ToList();

        }
    }

    /// <summary>
    /// Converts the sort key between a DateTime and a numeric DynamoDB value holding DateTime.Ticks
    /// as a decimal string.
    /// </summary>
    internal class TimestampConverter: IPropertyConverter {
        public DynamoDBEntry ToEntry(object value)
        {
            if (value == null)
            {
                // A null timestamp cannot form a key, so it is rejected.
                throw new ArgumentOutOfRangeException();
            }
            return new Primitive()
            {
                Value = ((DateTime) value).Ticks.ToString(),
                Type = DynamoDBEntryType.Numeric
            };
        }

        public object FromEntry(DynamoDBEntry entry)
        {
            var primitive = entry as Primitive;
            // Anything other than a primitive with a non-empty string value is rejected, and
            // long.Parse then throws if that string is not a whole number.
            if (primitive == null || !(primitive.Value is string) || string.IsNullOrEmpty((string)primitive.Value)) throw new ArgumentOutOfRangeException();
            long value = long.Parse((string)primitive.Value);
            // The original DateTimeKind is not stored, so every timestamp read back is marked Utc
            // with the same tick count it was written with.
            return new DateTime(value, DateTimeKind.Utc);
        }
    }
    
    /// <summary>
    /// Converts EventData between a JSON string in the model and a DynamoDB document (a map) in the
    /// item.
    /// </summary>
    internal class MapJsonConverter: IPropertyConverter {
        public DynamoDBEntry ToEntry(object value)
        {
            if (value == null)
            {
                throw new ArgumentOutOfRangeException();
            }
            return Document.FromJson((string)value);
        }

        public object FromEntry(DynamoDBEntry entry)
        {
            // Entries that are not documents, such as a plain string attribute, are rejected with
            // an exception.
            var primitive = entry as Document;
            if (primitive == null ) throw new ArgumentOutOfRangeException();
            return primitive.ToJson();
        }
    }
}
