using ValdeRo.Model.NH;

namespace zalledor.Services;

/// <summary>
/// Where the activity feed's events are written and read back: the database on-prem, DynamoDB in
/// the cloud, or nowhere when the feed is switched off.
/// </summary>
public interface IActivityEventStore
{
    Task LogEvent(ActivityEvent eventToLog);

    Task<IList<ActivityEvent>> GetEventsForFilesystem(IEnumerable<Filesystem> filesystems, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate = null);
}
