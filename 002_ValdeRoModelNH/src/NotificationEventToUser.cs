/*
 * Links notification events to the users they are shown to, with one row per event and user. Each
 * row carries the user's status, the shortcut and filesystem the event belongs to, and an Inactive
 * flag. Create writes the rows, and the query methods read them by event ids, user, shortcut or
 * filesystems. UpdateUserNotificationEvents sets Inactive again on loaded entities from the user's
 * comment setting, mutes and filesystem access, and leaves the session to persist the change. The
 * Deactivate methods instead run bulk HQL updates directly against the database.
 */
using Dapper.Contrib.Extensions;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH;

[Table("NotificationEventToUser")]
public class NotificationEventToUser : IdObject
{
    #region Properties
    /// <summary>
    /// The event is referenced only by its Guid, not as a mapped object, so queries filter on the
    /// raw id.
    /// </summary>
    public virtual Guid EventId { get; set; }
    public virtual User User { get; set; }
    public virtual Guid ShortcutId { get; set; }
    public virtual Guid FilesystemId { get; set; }
    public virtual UserStatus UserStatus { get; set; }
    /// <summary>
    /// Rows with this flag set are left out by GetNotificationToUserEventsByEventIds unless
    /// includeDeactivatedEvents is true.
    /// </summary>
    public virtual bool Inactive { get; set; }
    #endregion
    
    
    public static IList<NotificationEventToUser> GetNotificationToUserEventsByEventIds(
        List<Guid> eventIds, 
        ISession session,
        bool includeDeactivatedUsers = false, 
        bool includeDeactivatedEvents = false, 
        UserStatus[] isInStatus = null)
    {

        // The ids are queried in groups so each IN list stays bounded. For example, 2500 ids run
        // as three queries of 1000, 1000 and 500, and the results are joined in that order.
        const int batchSize = 1000;
        var allEvents = new List<NotificationEventToUser>();

        foreach (var eventIdsBatch in eventIds.Chunk(batchSize))
        {
            var qos = session
                .QueryOver<NotificationEventToUser>()
                .WhereRestrictionOn(x => x.EventId).IsIn(eventIdsBatch);

            if (!includeDeactivatedUsers)
            {
                // The alias variable is only a name for the join in the lambda and is never given
                // a value.
                User usersAlias = null;
                // This join filters out rows whose user has a DeactivatedOn value.
                qos.JoinAlias(x => x.User, () => usersAlias)
                    .Where(x => usersAlias.DeactivatedOn == null);
            }
            
            if (!includeDeactivatedEvents)
            {
                qos.Where(x => !x.Inactive);
            }

            if (isInStatus != null)
            {
                qos.Where(x => x.UserStatus.IsIn(isInStatus));
            }

            allEvents.AddRange(qos.List());
        }

        return allEvents;
        
    }

   
    public static IList<NotificationEventToUser> GetNotificationToUserEventsByUserId(Guid userId, ISession session, Guid? filesystemId = null, Guid? shortcutId = null)
    {
        // The alias is joined, but the user filter below goes through x.User.Id.
        User usersAlias = null;
        var qos = session.QueryOver<NotificationEventToUser>()
            .JoinAlias(x => x.User, () => usersAlias)
            .Where(x => x.User.Id == userId);

        if (filesystemId.HasValue)
        {
            qos.Where(x => x.FilesystemId == filesystemId.Value);
        }

        if (shortcutId.HasValue)
        {
            qos.Where(x => x.ShortcutId == shortcutId.Value);
        }

        return qos.List();
    }
    
    public static IList<NotificationEventToUser> GetNotificationToUserEventsByShortcut(Guid shortcutId, ISession session)
    {
        return session.QueryOver<NotificationEventToUser>()
            .Where(x => x.ShortcutId == shortcutId)
            .List();
    }

    
    public static IList<NotificationEventToUser> GetNotificationToUserEventsForFilesystems(List<Guid> filesystemIds, ISession session)
    {
        return session
            .QueryOver<NotificationEventToUser>()
            .WhereRestrictionOn(x => x.FilesystemId).IsIn(filesystemIds)
            .List();
    }

    /// <summary>
    /// Saves one row per (status, user) pair and does not flush, so the rows reach the database
    /// only when the caller flushes or commits. Each row starts active.
    /// </summary>
    public static void Create(Guid eventId, Guid shortcutId, Guid filesystemId, HashSet<(UserStatus, User)> users, ISession session)
    {
        foreach (var tuple in users)
        {
            var eventToUser = new NotificationEventToUser
            {
                EventId = eventId,
                ShortcutId = shortcutId,
                FilesystemId = filesystemId,
                User = tuple.Item2,
                UserStatus = tuple.Item1,
                Inactive = false
            };
            session.Save(eventToUser);

        }
    }

    public static void UpdateUserNotificationEvents(User user, NotificationSetting.ProjectCommentsMethod projectCommentsType, ISession session, Guid? filesystemId = null, Guid? shortcutId = null)
    {


        // With comments turned off, every row of the user in the listed statuses is
        // bulk-deactivated and nothing is recomputed.
        if (projectCommentsType == NotificationSetting.ProjectCommentsMethod.None)
        {

            Deactivate(user, session);
            return;
        }
            

        // These entities are tracked by the session, so setting Inactive below is written out on
        // the next flush without any Save call.
        var events = NotificationEventToUser.GetNotificationToUserEventsByUserId(user.Id, session, filesystemId, shortcutId);

        var mutedItems = NotificationMuteItem.GetNotificationMuteItemsByUserId(user.Id, session);

        // Page mute targets are later matched against FilesystemId and project mute targets
        // against ShortcutId.
        var filteredPageIds = new HashSet<Guid>();
        var filteredFilesystemsIds = new HashSet<Guid>();

        foreach (var mutedItem in mutedItems)
        {
            // Mute items without a target are ignored.
            if (mutedItem.TargetId.HasValue)
            {

                switch (mutedItem.TargetType)
                {
                    case NotificationMuteItem.ItemType.Page:
                        filteredPageIds.Add(mutedItem.TargetId.Value);
                        break;
                    case NotificationMuteItem.ItemType.Project:
                        filteredFilesystemsIds.Add(mutedItem.TargetId.Value);
                        break;
                }
            }
            
        }


        var userSharedFilesystems = new HashSet<Guid>(SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session)
            .Select(x => x.Filesystem.Id));

        
        // Rows with these statuses stay active only while the user can still reach the filesystem.
        var statuses = new HashSet<UserStatus>
        {
            UserStatus.PrototypeOwner, 
            UserStatus.IssueOwner, 
            UserStatus.ThreadMember, 
            UserStatus.SharedUser
        };
        
        
        var userFilesystems = new HashSet<Guid>(Filesystem.GetUserOwnedFilesystems(user, session, new GetFilesystemOptions(false, true, null)).Select(x => x.Id));

        foreach (var e in events)
        {
            // A muted row becomes inactive and skips the access check.
            if (filteredPageIds.Contains(e.FilesystemId) || filteredFilesystemsIds.Contains(e.ShortcutId))
            {
                e.Inactive = true;
                continue;
            }

            if (statuses.Contains(e.UserStatus))
            {
                // Example: a ThreadMember row whose FilesystemId is neither owned by the user nor
                // in an accepted share becomes inactive, and it becomes active again once either
                // holds.
                e.Inactive = !userFilesystems.Contains(e.FilesystemId) && !userSharedFilesystems.Contains(e.FilesystemId);
            }
            else
            {
                // Any other status is reactivated whatever the user's access.
                e.Inactive = false;
            }
        }
    }

    public static void UpdateUserNotificationEventsByRemovedMuteItem(User user, NotificationMuteItem removedMuteItem, ISession session)
    {

        if (removedMuteItem.TargetId == null)
        {
            return;
        }
        // The page target becomes the filesystemId filter and the project target the shortcutId
        // filter, so only matching rows are recomputed.
        var filteredPageId = removedMuteItem.TargetType == NotificationMuteItem.ItemType.Page   ? removedMuteItem.TargetId : null;
        var filteredFilesystemId = removedMuteItem.TargetType == NotificationMuteItem.ItemType.Project ? removedMuteItem.TargetId : null;

        // Only the Email setting is read. SingleOrDefault throws if the user has more than one.
        var userNotificationSetting = NotificationSetting.GetNotificationsByUserAndNotificationType(user.Id, Notification.NotificationMethod.Email, session).SingleOrDefault();


        // A user with no saved setting falls back to the default comment setting.
        var projectCommentsType = userNotificationSetting?.ProjectCommentsType ?? NotificationSetting.DefaultNotificationSetting.ProjectCommentsType;

        UpdateUserNotificationEvents(user, projectCommentsType, session, filteredPageId, filteredFilesystemId);
    }


    /// <summary>
    /// This covers four statuses. WorkspaceOwner and Mentioned rows for the filesystem are left as
    /// they are.
    /// </summary>
    public static void Deactivate(Filesystem filesystem, List<Guid> usersToUnsubscribe, ISession session)
    {
        var allStatuses = new[]
        {
            UserStatus.PrototypeOwner,
            UserStatus.SharedUser,
            UserStatus.IssueOwner,
            UserStatus.ThreadMember,
        };
        
        // HQL over the mapped entity. The Inactive=0 condition keeps rows that are already
        // inactive from being rewritten.
        var queryUpdateString =
            @"UPDATE NotificationEventToUser u 
                  SET 
                    u.Inactive=1
                  WHERE
                    u.FilesystemId=:FilesystemId AND 
                    u.Inactive=0 AND
                    u.User.Id in (:usersList) AND
                    u.UserStatus in (:userStatuses)";


        // ExecuteUpdate writes straight to the database and does not change
        // NotificationEventToUser objects already loaded in this session.
        session.CreateQuery(queryUpdateString)
            .SetGuid("FilesystemId", filesystem.Id)
            .SetParameterList("usersList", usersToUnsubscribe)
            .SetParameterList("userStatuses", allStatuses)
            .ExecuteUpdate();




    }

    public static void Deactivate(User user, ISession session)
    {

        

        // This deactivates all of the user's rows in AllStatusesExceptVisitor across every
        // filesystem and shortcut.
        var queryUpdateString =
            @"UPDATE NotificationEventToUser u 
                  SET 
                    u.Inactive=1
                  WHERE
                    u.User.Id=:userId AND 
                    u.Inactive=0 AND
                    u.UserStatus in (:userStatuses)";


        session.CreateQuery(queryUpdateString)
            .SetGuid("userId", user.Id)
            .SetParameterList("userStatuses", AllStatusesExceptVisitor)
            .ExecuteUpdate();
    }
    
public static void DeactivateByUserAndShortcut(User user, Guid shortcutId, ISession session)
    {

        

        // Same as the user-wide update, but limited to one shortcut.
        var queryUpdateString =
            @"UPDATE NotificationEventToUser u 
                  SET 
                    u.Inactive=1
                  WHERE
                    u.User.Id=:userId AND 
                    u.ShortcutId=:shortcutId AND
                    u.Inactive=0 AND
                    u.UserStatus in (:userStatuses)";


        session.CreateQuery(queryUpdateString)
            .SetGuid("userId", user.Id)
            .SetGuid("shortcutId", shortcutId)
            .SetParameterList("userStatuses", AllStatusesExceptVisitor)
            .ExecuteUpdate();
    }
    
    public static void DeactivateByUserAndFilesystem(User user, Guid filesystemId, ISession session)
    {

        

        // Same as the user-wide update, but limited to one filesystem.
        var queryUpdateString =
            @"UPDATE NotificationEventToUser u 
                  SET 
                    u.Inactive=1
                  WHERE
                    u.User.Id=:userId AND 
                    u.FilesystemId=:filesystemId AND
                    u.Inactive=0 AND
                    u.UserStatus in (:userStatuses)";


        session.CreateQuery(queryUpdateString)
            .SetGuid("userId", user.Id)
            .SetGuid("filesystemId", filesystemId)
            .SetParameterList("userStatuses", AllStatusesExceptVisitor)
            .ExecuteUpdate();
    }
    
    
    
    
    /// <summary>
    /// The status list shared by the three user-scoped bulk updates. Compared with the filesystem
    /// overload, it adds WorkspaceOwner and Mentioned.
    /// </summary>
    private static readonly UserStatus[] AllStatusesExceptVisitor = new[]
    {
        UserStatus.WorkspaceOwner, 
        UserStatus.PrototypeOwner,
        UserStatus.SharedUser,
        UserStatus.IssueOwner,
        UserStatus.ThreadMember,
        UserStatus.Mentioned
    };
   

}
