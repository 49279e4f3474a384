using ValdeRo.Shared.Models;

namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Carries the old and new shortcut status, plus the host URL, for status-change notifications.
    /// </summary>
    public class ProjectStatusChangedPayload : IPayload
    {
        public ShortcutStatus OldStatus { get; set; }
        public ShortcutStatus NewStatus { get; set; }
        public string HostUrl { get; set; }
    }
}
