using System.Linq;
using ValdeRo.Model.NH;

namespace ValdeRo.Shared.Models
{
    /// <summary>
    /// One notification subscription as shown in the notifications admin view.
    /// </summary>
    public class NotificationJs
    {

        // Id of the Notification Subscription
        public Guid Id { set; get; }

        // name of the notification subscription
        public string Name { set; get; }

        /// <summary>
        /// Project/FileSystem name associated with a comment.
        /// This can be project name, folder name, shortcut name
        /// </summary>
        public string ProjectName { set; get; }
        /// <summary>
        /// Workspace name associated with a comment (Workspace entity was WorkspaceName)
        /// </summary>
        public string WorkspaceName { set; get; }
        /// <summary>
        /// Target id of the NotificationSubscription (Selected target item id)
        /// Mostly this Id will  be (Model.NH.)Shortcut entity field "Id"
        /// </summary>
        public Guid? TargetId { set; get; }

        /// <summary>
        /// Target type this will match with NotificationSubscription.MyEntrytype. These are all distinct entities 
        /// that inherit from a common Entry class and that represent specific (combinations of) commenting that
        /// you can subscribe to and be notified about when comments are added. These are represent for each checkbox option that we see in Notifications admin
        /// </summary>
        public Notification.EntryType TargetType { set; get; }

        // For which file type of page user will get the notification
        public FileType? ShortcutType { set; get; }
        // Shortcut Key
        public string ShortcutKey { set; get; }
        // Notification Types
        public Notification.NotificationMethod Method { set; get; }
        // All Activity, Feedback OnLy
        public Notification.SubscriptionRate SubRate { set; get; }
        // Slack Notification Channel
        public string SlackChannel { set; get; }
        // Ms Team URL
        public string MsTeamsUrl { set; get; }

        /// <summary>
        /// will be GlobalFolder or Shortcut
        /// We don't see which field is using for below TeamDesk property and Ui side too.
        /// </summary>
        public Notification.NotificationType Type { set; get; }

        /// <summary>
        /// Filled for display only, not stored on the subscription.
        /// </summary>
        public string PrototypeUrl { set; get; }

    }
}
