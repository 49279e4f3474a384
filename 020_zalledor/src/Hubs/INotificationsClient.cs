/*
 * Declares the asynchronous callbacks a notification receiver can be sent. Each takes a single
 * payload object from the shared models namespace and returns a Task. The callbacks are grouped by
 * name prefix into organization, workspace, shortcut and user scopes. Several payload types are
 * reused across scopes, so the callback name, not the payload type, tells the receiver which scope
 * an event belongs to.
 */
using System.Threading.Tasks;
using ValdeRo.Shared.Models;

namespace zalledor.Hubs
{
    public interface INotificationsClient
    {
        // Organization notifications
        Task OrganizationLeaveOrDeleteUsersFromOrganization(LeaveOrDeleteUsersFromOrganizationArgs payload);
        Task OrganizationDeleteOrganization(DeleteOrganizationArgs payload);
        Task OrganizationRenameOrganization(RenameOrganizationArgs payload);

        // Workspace notifications
        Task WorkspaceFeedActivityEvent(WorkspaceActivityEventArgs payload);
        /// <summary>
        /// WorkspaceCommentsChanged and ShortcutCommentsChanged both take CommentsChangedArgs, so
        /// the same comment change can be delivered under either scope.
        /// </summary>
        Task WorkspaceCommentsChanged(CommentsChangedArgs payload);
        Task WorkspaceCreateFolder(CreateFolderArgs payload);
        Task WorkspaceRenameFolder(RenameFolderArgs payload);
        Task WorkspaceDeleteFilesystemItems(DeleteFilesystemItemsArgs payload);
        Task WorkspaceMoveFilesystemItems(MoveFilesystemItemsArgs payload);
        Task WorkspaceCreateProject(CreateProjectArgs payload);
        Task WorkspaceProjectChanged(ProjectChangedArgs payload);

        /// <summary>
        /// WorkspaceDeleted and the calls after it use workspace-specific args, but
        /// WorkspaceInvited and WorkspaceInvitationDeleted share their payload types with the
        /// User-prefixed callbacks.
        /// </summary>
        Task WorkspaceDeleted(WorkspaceDeletedArgs payload);
        Task WorkspaceInvitationDeleted(WorkspaceInvitationDeletedArgs payload);
        Task WorkspaceInvited(WorkspaceInvitedArgs payload);
        Task WorkspaceUpdateAccessLevel(UpdateAccessLevelArgs payload);
        Task WorkspaceChanged(WorkspaceChangedArgs payload);
        Task WorkspaceLeave(WorkspaceLeaveArgs payload);

        Task WorkspaceArchived(WorkspaceArchivedArgs payload);

        // Shortcut notifications
        Task ShortcutProjectChanged(ProjectChangedArgs payload);
        /// <summary>
        /// The Shortcut-prefixed callbacks cover the same kinds of change as the project and
        /// comment callbacks above. ShortcutProjectChanged reuses ProjectChangedArgs.
        /// </summary>
        Task ShortcutProjectMoved(ProjectMovedArgs payload);
        Task ShortcutProjectDeleted(ProjectDeletedArgs payload);
        Task ShortcutCommentsChanged(CommentsChangedArgs payload);

        // User notifications
        Task UserWorkspaceInvited(WorkspaceInvitedArgs payload);
        /// <summary>
        /// UserWorkspaceInvited and UserWorkspaceInvitationDeleted take the same args types as
        /// their Workspace-prefixed counterparts.
        /// </summary>
        Task UserWorkspaceInvitationDeleted(WorkspaceInvitationDeletedArgs payload);
        Task UserMentioned(UserMentionedArgs payload);
        Task UserOrganizationAccessChanged(UserOrganizationAccessChangedArgs payload);
    }
}
