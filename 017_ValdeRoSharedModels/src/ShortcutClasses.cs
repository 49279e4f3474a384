using System.Collections.Generic;
using ValdeRo.Model.NH;
using System.Linq;

namespace ValdeRo.Shared.Models;

public class ShortcutCloneJs
{
    public string Shortcut { get; set; }
    public string? Name { get; set; }
    public FileType ShortcutType { get; set; }
    public Dictionary<string, string>? Vars { get; set; }
}

public class ShortcutTypeJs
{
    public string Shortcut { get; set; }
    public FileType ShortcutType { get; set; }
}

public class ShortcutCreateJs
{
    public ShortcutJs? Shortcut { get; set; }
    public Dictionary<string, string>? Vars { get; set; }
}

public class ShortcutNotificationStateJs
{
    public bool HasNewComments { get; set; }
    public int NewCommentsCount { get; set; }
    public Guid? CurrentCommentPageId { get; set; }
    public string? CurrentIssueCode { get; set; }
    public int TotalCommentsCount { get; set; }
    public Dictionary<string, int> UnreadMentionsCount { get; set; }
    public ShortcutNotificationStateJs()
    {
        UnreadMentionsCount = new Dictionary<string, int>();
    }
    /// <summary>
    /// Returns null for a null state. Mention-count keys are converted with ToString, because JSON
    /// object keys must be strings.
    /// </summary>
    public static ShortcutNotificationStateJs? LoadFromState(ShortcutNotificationState state)
    {
        if (state == null) return null;

        var js = new ShortcutNotificationStateJs
        {
            HasNewComments = state.HasNewComments,
            NewCommentsCount = state.NewCommentsCount,
            CurrentCommentPageId = state.CurrentCommentPageId,
            CurrentIssueCode = state.CurrentIssueCode,
            TotalCommentsCount = state.TotalCommentsCount,
            UnreadMentionsCount = state.UnreadMentionsCount.ToDictionary(v => v.Key.ToString(), v => v.Value)
        };

        return js;
    }
}

/// <summary>
/// Class to send data to pusher subscriber whenever there is any comment changes happened
/// Need below information
/// 1. Shortcut = Every web application has to listen to background changes, specific shortcut changes
/// 2. UserId = Will be null for public shares. 
/// 3. FilesystemId = Users will subscribe filesystem changes from "Workspace management page" and  "Workspace explorer"
/// 4. IssueCode = For "Public share" web pages and open "Overview comments preview/full mode" we will use this code to update data
/// 5. PageId = Event detail type view ".../whiteboard/", I don't have page id from prototype event class. So used this property to match with event history.
/// </summary>
public class CommentsChangedArgs
{
    /// <summary>
    /// The shortcut is lower-cased with the invariant culture, so subscribers can match it
    /// regardless of case. The issue may be null, which leaves IssueCode null. FolderId names the
    /// parent's target shortcut when there is one, otherwise the parent id. For a root node it
    /// stays null.
    /// </summary>
    public CommentsChangedArgs(ShortcutKey shortcutKey, FilesystemNode node, Issue issue, User? currentUser)
    {
        Shortcut = shortcutKey.Shortcut.ToLowerInvariant();
        FilesystemId = node.Filesystem.Id;
        // currentUser ?? null still yields currentUser; a null user leads to a null UserId, as for
        // public shares.
        var currentUserAsNullable = currentUser ?? null;
        UserId = currentUserAsNullable?.Id;
        IssueCode = issue?.IssueCode;
        if (node.Parent != null)
        {
            var parentNode = node.Parent;
            FolderId = parentNode.TargetShortcut != null
                ? parentNode.TargetShortcut.Shortcut
                : parentNode.Id.ToString();
        }
    }

    public Guid? UserId { get;  set; }
    public Guid FilesystemId { get; set; }
    public string? Shortcut { get; set; }
    /// <summary>
    /// Get-only, so only the constructor sets it and a deserializer cannot.
    /// </summary>
    public string? FolderId { get;  }
    public string? IssueCode { get; set; }
    public Guid? PageId { get; set; }
    public int Delta { get; set; }
    public DateTime? LatestTimestamp { get; set; }
}

/// <summary>
/// Class to trigger filesystem deleted event through signalR.
/// We'll use this class in WorkspaceController  DeleteFilesystem, GuestAccountDelete and LeaveWorkspace related  methods
/// </summary>
public class WorkspaceDeletedArgs
{
    public Guid FilesystemId { get; set; }
}

public class WorkspaceInvitationDeletedArgs
{
    public Guid FilesystemId { get; set; }
    public bool? FilesystemDelete { get; set; }
}

/// <summary>
/// Carries only the id; subscribers reload the workspace themselves.
/// </summary>
public class WorkspaceChangedArgs
{
    public WorkspaceChangedArgs(Filesystem filesystem)
    {
        FilesystemId = filesystem.Id;
    }

    public Guid FilesystemId { get; set; }
}
public class WorkspaceLeaveArgs
{
    public WorkspaceLeaveArgs(Guid filesystemId, Guid userId)
    {
        FilesystemId = filesystemId;
        UserId = userId;
    }

    public Guid FilesystemId { get; set; }
    public Guid UserId { get; set; }
}

public class WorkspaceArchivedArgs
{
    public WorkspaceArchivedArgs(Filesystem filesystem, bool isArchived, User currentUser)
    {
        FilesystemId = filesystem.Id;
        IsArchived = isArchived;
        UserId = currentUser.Id;
    }

    /// <summary>
    /// Filesystem id of the workspace to be archived or not.
    /// </summary>
    public Guid FilesystemId { get; set; }

    /// <summary>
    /// The subscriber can do an action based on IsArchived flag, If it is true then project deleted,
    /// false then project recovered.
    /// </summary>
    public bool IsArchived { get; set; }
    /// <summary>
    /// The current user id used to sift the event in subscribers.
    /// </summary>
    public Guid UserId { get; set; }

}
