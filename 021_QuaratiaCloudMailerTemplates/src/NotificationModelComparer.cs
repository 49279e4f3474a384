/*
 * Orders notifications for digest display. It sorts first by shortcut name, then by page name when
 * both are discussions, then by creation time. NotificationsModel uses the shared Instance to sort
 * its list.
 */
using System.Collections.Generic;

namespace Quaratia.Cloud.Mailer.Templates
{
    public class NotificationModelComparer : IComparer<NotificationModel>
    {
        public static readonly NotificationModelComparer Instance = new();

        public int Compare(NotificationModel? res, NotificationModel? to)
        {
            //Group by shortcut key first
            //Then group by page name
            //Then order by date
            var shortcutNameComparison = string.Compare(res.Event.ShortcutKey?.Name, to.Event.ShortcutKey?.Name, System.StringComparison.OrdinalIgnoreCase);
            if (shortcutNameComparison != 0)
            {
                return shortcutNameComparison;
            }
            // Page names are compared only when both sides are discussions. A discussion next to
            // any other payload on the same shortcut is ordered by time alone.
            if (res.Message.PayloadObject is DiscussionPayload resPayload && to.Message.PayloadObject is DiscussionPayload toPayload)
            {
                var pageNameComparison = string.Compare(resPayload.PageName, toPayload.PageName, System.StringComparison.OrdinalIgnoreCase);
                if (pageNameComparison != 0)
                    return pageNameComparison;
            }
            // Earlier events come first.
            return System.DateTime.Compare(res.Event.CreatedOn, to.Event.CreatedOn);
        }
    }
}
