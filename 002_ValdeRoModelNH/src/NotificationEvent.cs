/*
 * Stores notification events through an NHibernate session and reads them back. Create trims the
 * message, puts it in either the short or the long column, saves and flushes at once, and logs and
 * returns null if that fails. The lookups select events by a CreatedOn window, by shortcut key or
 * by id.
 */
using ValdeRo.Utility;
using Dapper.Contrib.Extensions;
using NHibernate;
using NHibernate.Transform;
using NHibernate.Criterion;



namespace ValdeRo.Model.NH;

[Table("NotificationEvent")]
public class NotificationEvent : IdObject
{
    /// <summary>
    /// The message goes into exactly one column: MessageShort when its untrimmed length is at most
    /// 255, otherwise MessageLong.
    /// </summary>
    private const int MAX_SHORT_MSG_LENGTH = 255;

    #region Properties
    public virtual ShortcutKey ShortcutKey { get; set; }
    public virtual NotificationSourceType SourceTypeId { get; set; }
    public virtual Guid SourceId { get; set; }

    public virtual string MessageShort { get; set; }
    public virtual string MessageLong { get; set; }
    #endregion

    public static NotificationEvent Create(ShortcutKey shortcutKey,
        NotificationSourceType type, Guid sourceId, string message,  ISession session)
    {
        var trimmedMessage = message.Trim();

        // The length check uses the untrimmed message. For example, 260 characters that trim down
        // to 250 still land in MessageLong, with MessageShort left null.
        var notificationEvent = new NotificationEvent
        {
            ShortcutKey = shortcutKey,
            SourceTypeId = type,
            SourceId = sourceId,
            MessageShort = message.Length > MAX_SHORT_MSG_LENGTH ? null : trimmedMessage,
            MessageLong = message.Length > MAX_SHORT_MSG_LENGTH ? trimmedMessage : null
        };

        try
        {
            session.Save(notificationEvent);
            // Flushing here makes any database error show up inside this try block.
            session.Flush();
        }
        catch (Exception e)
        {
            Log.Error("Unable to create NotificationEvent: ", e);
            return null;
        }

        return notificationEvent;
    }

    public static IList<NotificationEvent> GetNotificationEventsInTimeRange(DateTime start, DateTime end,
        ISession session)
    {
        try
        {
            // Start is exclusive and end is inclusive, so back-to-back windows do not return the
            // same event twice. Any exception returns null instead of an empty list.
            return session.CreateCriteria(typeof(NotificationEvent))
                .Add(Restrictions.Gt("CreatedOn", start))
                .Add(Restrictions.Le("CreatedOn", end))
                .List<NotificationEvent>();
        }
        catch
        {
            return null;
        }
    }

    public static IList<NotificationEvent> GetNotificationEventsFromShortcutKey(ShortcutKey shortcutKey,
        ISession session)
    {
        return session.QueryOver<NotificationEvent>()
            .Where(x => x.ShortcutKey == shortcutKey)
            .List();
    }
    

    public static NotificationEvent GetByGuid(Guid guid, ISession session)
    {
        return session.QueryOver<NotificationEvent>()
            .Where(x => x.Id == guid)
            .SingleOrDefault();
    }
}
