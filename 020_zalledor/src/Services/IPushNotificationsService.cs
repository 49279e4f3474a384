/*
 * Declares the push operations for workspace, user, comment, project, folder, organization and
 * access-level events. Each is asynchronous and takes one payload object from the shared models
 * namespace. Method names here carry no scope prefix, and the Enabled property exposes a read-only
 * on/off flag for the service.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalledor.Services
{
    public interface IPushNotificationsService
    {
        bool Enabled { get; }

        // Workspace notifications
        Task WorkspaceInvited(IEnumerable<User> users, WorkspaceInvitedArgs args);
        Task WorkspaceDeleted(WorkspaceDeletedArgs args);
        /// <summary>
        /// WorkspaceInvitationDeleted, WorkspaceInvited and UsersMentioned also receive the users
        /// to notify, while every other call carries only its payload.
        /// </summary>
        Task WorkspaceInvitationDeleted(IEnumerable<User> users, WorkspaceInvitationDeletedArgs args);
        Task WorkspaceChanged(WorkspaceChangedArgs args);
        Task WorkspaceLeave(WorkspaceLeaveArgs args);
        Task WorkspaceArchived(WorkspaceArchivedArgs args);

        // User notifications
        Task UsersMentioned(IEnumerable<User> users, UserMentionedArgs args);

        // Comment notifications
        Task CommentsChanged(CommentsChangedArgs args);

        // Project notifications
        Task ProjectChanged(ProjectChangedArgs args);
        /// <summary>
        /// ProjectMoved and ProjectDeleted use the same payload types as the receiver's
        /// Shortcut-prefixed ProjectMoved and ProjectDeleted callbacks.
        /// </summary>
        Task ProjectMoved(ProjectMovedArgs args);
        Task ProjectDeleted(ProjectDeletedArgs args);

        // Activity feed notifications
        Task WorkspaceActivityEvent(WorkspaceActivityEventArgs args);
        Task CreateFolder(CreateFolderArgs args);
        Task RenameFolder(RenameFolderArgs args);
        Task CreateProject(CreateProjectArgs args);
        Task DeleteFilesystemItems(DeleteFilesystemItemsArgs args);
        Task MoveFilesystemItems(MoveFilesystemItemsArgs args);

        // Workspace access level
        Task UpdateAccessLevel(UpdateAccessLevelArgs args);

        // Organization notifications
        Task LeaveOrDeleteUsersFromOrganization(LeaveOrDeleteUsersFromOrganizationArgs args);
        Task DeleteOrganization(DeleteOrganizationArgs args);
        Task RenameOrganization(RenameOrganizationArgs args);

        // User notifications
        Task UserOrganizationAccessChanged(UserOrganizationAccessChangedArgs args);
    }
}
