/*
 * Loads per-user notification settings through an NHibernate session, falling back to one shared
 * default instance when nothing is stored. Lookups are by user alone, by a set of users for one
 * notification method (answered with a map from each user to a setting), or by user for one or
 * several methods. The single-method lookup just wraps its method into a list for the multi-method
 * one.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class NotificationSetting : IdObject
    {
        public virtual bool IsDailySummary { get; set; } = true;
        public virtual System.Guid UserId { get; set; }
        public virtual Notification.NotificationMethod NotificationType { get; set; }
        public virtual ProjectCommentsMethod ProjectCommentsType { get; set; }
        public virtual System.DateTime? ModifiedOn { get; set; }

        public enum ProjectCommentsMethod
        {
            All,
            Some,
            None
        }

        /// <summary>
        /// Single shared instance handed out by the lookups, so it keeps IsDailySummary true and an
        /// empty UserId.
        /// </summary>
        public static readonly NotificationSetting DefaultNotificationSetting = new NotificationSetting {
            NotificationType = Notification.NotificationMethod.Email,
            ProjectCommentsType = ProjectCommentsMethod.Some
        };

        public static IList<NotificationSetting> GetNotificationSettingsByUserId(System.Guid userId, ISession session)
        {
            var settings = session.CreateCriteria<NotificationSetting>()
                .Add(Restrictions.Eq(nameof(UserId), userId)).List<NotificationSetting>();
            // With no stored rows, the caller still gets one element: the default.
            if (settings.Count == 0) {
                return new List<NotificationSetting> { DefaultNotificationSetting };
            }
            return settings;
        }

        public static Dictionary<User, NotificationSetting> GetNotificationsSettings(IEnumerable<User> users,
            Notification.NotificationMethod notificationType, ISession session)
        {
            var ids = users.Select(c => c.Id).ToList();
            var settings = session.QueryOver<NotificationSetting>()
                .Where(s => s.NotificationType == notificationType && s.UserId.IsIn(ids))
                .List().ToDictionary(d => d.UserId);
            // Every input user gets an entry, and users with no stored row map to the default; a
            // repeated user makes ToDictionary throw.
            return users.ToDictionary(user => user, user =>
                settings.TryGetValue(user.Id, out var value) ? value : DefaultNotificationSetting);
        }

        public static IList<NotificationSetting> GetNotificationsByUserAndNotificationType(System.Guid userId,
            Notification.NotificationMethod notificationType, ISession session)
        {
            // Unlike the by-user lookup, an empty result stays empty here.
            return GetNotificationsByUserAndNotificationTypes(userId, new List<Notification.NotificationMethod> { notificationType }, session);
        }

        public static IList<NotificationSetting> GetNotificationsByUserAndNotificationTypes(System.Guid userId,
            List<Notification.NotificationMethod> notificationTypes, ISession session)
        {
            return session.CreateCriteria<NotificationSetting>()
                .Add(Restrictions.Eq(nameof(UserId), userId))
                .Add(Restrictions.In(nameof(NotificationType), notificationTypes)).List<NotificationSetting>();
        }
    }
}
