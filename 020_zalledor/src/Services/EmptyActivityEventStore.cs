/*
 * Activity store that does nothing: logging completes at once and every read returns the same
 * empty list, whatever filesystems, counts or bounds are passed.
 */
using ValdeRo.Model.NH;

namespace zalledor.Services;

public class EmptyActivityEventStore : IActivityEventStore
{
    /// <summary>
    /// One list shared by all callers, so adding to it would leak entries into every later result.
    /// </summary>
    private static readonly IList<ActivityEvent> s_emptyList = new List<ActivityEvent>();

    public Task<IList<ActivityEvent>> GetEventsForFilesystem(IEnumerable<Filesystem> filesystems, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate)
    {
        return Task.FromResult(s_emptyList);
    }

    public Task LogEvent(ActivityEvent eventToLog)
    {
        return Task.CompletedTask;
    }
}
