using ValdeRo.Model.NH;

namespace ValdeRo.Shared.Models
{
    /// <summary>
    /// User-level defaults, as opposed to the per-target mute items below.
    /// </summary>
    public class NotificationSettingJs
    {
        public Notification.NotificationMethod NotificationType { set; get; }
        public NotificationSetting.ProjectCommentsMethod ProjectCommentsType { set; get; }
    }
    /// <summary>
    /// A muted target. Id identifies the mute item itself, while TargetId identifies what is muted.
    /// </summary>
    public class NotificationMuteItemJs
    {
        public Guid Id { set; get; }
        public Notification.NotificationMethod NotificationType { set; get; }

        /// <summary>
        /// Id of a Subscription (This is a generic type and this can hold shortcut id)
        /// </summary>
        public Guid? TargetId { set; get; }

        /// <summary>
        /// This target type only will have value Shortcut (Ref: NotificationMuteItem)
        /// </summary>
        public NotificationMuteItem.ItemType TargetType { set; get; }
        public string ProjectName { set; get; }
        public string WorkspaceName { set; get; }
    }
}
