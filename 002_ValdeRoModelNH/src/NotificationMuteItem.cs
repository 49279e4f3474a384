using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Linq;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A user's choice to hear nothing more about a workspace or a file.
    /// </summary>
    public class NotificationMuteItem : IdObject
    {
        public enum ItemType
        {
            /// <summary>TargetId is a workspace (Filesystem) id.</summary>
            Page = 0,
            /// <summary>TargetId is a file (ShortcutKey) id.</summary>
            Project = 1,
        }

        public virtual Guid UserId { get; set; }
        public virtual Notification.NotificationMethod NotificationType { get; set; }
        public virtual Guid? TargetId { get; set; }
        public virtual ItemType TargetType { get; set; }

        public static NotificationMuteItem GetNotificationMuteItemByGuid(Guid id, ISession session) => session.Get<NotificationMuteItem>(id);

        public static IList<NotificationMuteItem> GetNotificationMuteItemsByUserId(Guid userId, ISession session)
        {
            return session.QueryOver<NotificationMuteItem>()
                .Where(item => item.UserId == userId)
                .List();
        }

        public static IList<NotificationMuteItem> GetNotificationMuteItemsByShortcut(ShortcutKey shortcutKey, ISession session)
        {
            return session.QueryOver<NotificationMuteItem>()
                .Where(item => item.TargetType == ItemType.Project && item.TargetId == shortcutKey.Id)
                .List();
        }

        /// <summary>
        /// Matches user, method, target and type together.
        /// </summary>
        public static bool IsNotificationMuteItemPresent(Guid userId, Notification.NotificationMethod notificationType, Guid? targetId, ItemType targetType, ISession session)
        {
            return session.QueryOver<NotificationMuteItem>()
                .Where(item => item.UserId == userId && item.NotificationType == notificationType
                               && item.TargetId == targetId && item.TargetType == targetType)
                .RowCount() > 0;
        }

        /// <summary>
        /// Bulk delete in the database; items already loaded in the session are not updated.
        /// </summary>
        public static int DeleteByShortcut(ShortcutKey shortcutKey, ISession session)
        {
            var shortcutId = shortcutKey.Id;
            return session.Query<NotificationMuteItem>()
                .Where(item => item.TargetType == ItemType.Project && item.TargetId == shortcutId)
                .Delete();
        }

        /// <summary>
        /// The ids of the given users who muted the file or the workspace it is in, by any method.
        /// </summary>
        public static IEnumerable<Guid> GetMutedUserIds(Guid shortcutId, Guid filesystemId, IEnumerable<User> users, ISession session)
        {
            var userIds = users.Select(u => u.Id).Distinct().ToList();
            if (userIds.Count == 0)
            {
                return Enumerable.Empty<Guid>();
            }

            return session.Query<NotificationMuteItem>()
                .Where(item => userIds.Contains(item.UserId)
                               && ((item.TargetType == ItemType.Project && item.TargetId == shortcutId)
                                   || (item.TargetType == ItemType.Page && item.TargetId == filesystemId)))
                .Select(item => item.UserId)
                .Distinct()
                .ToList();
        }
    }
}
