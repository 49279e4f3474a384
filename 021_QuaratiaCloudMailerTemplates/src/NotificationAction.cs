using ValdeRo.Shared;

namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Kinds of change a notification e-mail can report.
    /// </summary>
    public enum NotificationAction
    {
        New,
        Edit,
        Delete,
        Resolve,
        Unresolve,
        StatusChanged,
        AssigneeChanged,
    }
}
