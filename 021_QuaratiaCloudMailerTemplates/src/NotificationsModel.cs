/*
 * Wraps several NotificationModel items in one email. Subject, description and header are taken
 * from the first notification in list order. OrderedNotifications supplies the comparer-sorted
 * sequence for the body.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class NotificationsModel : EmailModel
    {
        public List<NotificationModel> Notifications { get; set; } = null!;
        public bool IsDigest { get; set; }

        /// <summary>
        /// Uses the stored order, not OrderedNotifications. With an empty list it is null, so the
        /// three text methods return null.
        /// </summary>
        public NotificationModel FirstNotification => Notifications.FirstOrDefault();

        public override string GetEmailSubject()
        {
            return FirstNotification?.GetEmailSubject();
        }
        public override string GetEmailDescription()
        {
            return FirstNotification?.GetEmailDescription();
        }
        public override string GetEmailContentHeader()
        {
            return FirstNotification?.GetEmailContentHeader();
        }

        /// <summary>
        /// Digest emails allow unsubscribe all projects
        /// </summary>
        public override bool AllowUnsubscribeAll => true;

        public IEnumerable<NotificationModel> OrderedNotifications
        {
            get
            {
                // Sorting is lazy and repeats on each enumeration. OrderBy is stable, so items the
                // comparer ties keep their list order.
                return Notifications.OrderBy(x => x, NotificationModelComparer.Instance);
            }
        }

    }
}
