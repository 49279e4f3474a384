/*
 * Saves and queries activity events through whichever session DbSessionManager returns as current,
 * so each call joins that session's unit of work. Reads keep events whose filesystem id is among
 * the given filesystems. They apply optional exclusive timestamp bounds and sort newest first. The
 * row count is capped only when the requested count is zero or more.
 */
using zalledor.Utils;
using ValdeRo.Model.NH;

namespace zalledor.Services;

public class DbActivityEventStore : IActivityEventStore
{
    private readonly DbSessionManager _DbSessionManager;

    public DbActivityEventStore(DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }

    public async Task LogEvent(ValdeRo.Model.NH.ActivityEvent eventToLog)
    {
        var session = _DbSessionManager.Current();

        await session.SaveAsync(eventToLog);
    }

    public Task<IList<ActivityEvent>> GetEventsForFilesystem(IEnumerable<Filesystem> filesystems, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate = null)
    {
        var fsIds = filesystems.Select(fs => fs.Id).ToList();
        var session = _DbSessionManager.Current();

        var query = session.QueryOver<ActivityEvent>().WhereRestrictionOn(actEvent => actEvent.FilesystemId).IsIn(fsIds);
        
        if (lessThanDate.HasValue)
        {
            // Strict comparison: an event stamped exactly at lessThanDate is excluded, and
            // likewise at greaterThanDate below.
            query = query.Where(actEvent => actEvent.Timestamp < lessThanDate);
        }
        if (greaterThanDate.HasValue)
        {
            query = query.Where(actEvent => actEvent.Timestamp > greaterThanDate);
        }

        query = query.OrderBy(actEvent => actEvent.Timestamp).Desc;

        // Any negative count disables the cap, so -1 returns every matching event.
        if (numberOfItems >= 0)
        {
            return query.Take(numberOfItems).ListAsync();
        }
        else
        {
            return query.ListAsync();
        }
    }
}
