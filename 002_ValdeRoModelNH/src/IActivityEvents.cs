using NHibernate;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Where workspace activity is written and read back: the database, DynamoDB or nowhere.
    /// </summary>
    public interface IActivityEvents
    {
        Task LogEvent(ActivityEvent eventToLog, ISession session);
        Task<IList<ActivityEvent>> GetEventsForFilesystems(IList<Guid> filesystemIds, ISession session, int numberOfItems, DateTime? lessThanDate, DateTime? greaterThanDate);
    }
}
