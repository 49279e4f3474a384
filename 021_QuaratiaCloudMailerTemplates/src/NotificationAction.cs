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

        /// <summary>
        /// Names from the other version of this enum, for the same actions; the value is what a
        /// stored message holds. A first version counts as new, a later one as an edit.
        /// </summary>
        Create = New,
        Created = New,
        Add = New,
        Added = New,
        CreateVersion = New,
        Update = Edit,
        Updated = Edit,
        Publish = Edit,
        Upload = Edit,
        NewVersion = Edit,
        MarkFixed = Resolve,
        Reopen = Unresolve,
        StatusUpdated = StatusChanged,
        ProjectStatusChanged = StatusChanged,
        AssigneeUpdated = AssigneeChanged,
        ProjectAssigneeChanged = AssigneeChanged,
    }
}
