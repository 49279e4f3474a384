/*
 * Implements IPushNotificationsService without sending anything. Enabled is constantly false, and
 * every event method returns an already-completed task without reading its arguments. Code that
 * awaits these calls, such as MentionsService.SendNotificationsToMentionedUsers, continues at once
 * with no effect and no exception.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Controllers;
using Quaratia.Cloud.Profiling;
using ValdeRo.Config;

namespace zalledor.Services
{
    /// <summary>
    /// Every member is stateless, so one instance can serve any number of callers at the same time.
    /// </summary>
    public class StubPushNotificationsService : IPushNotificationsService
    {
        /// <summary>
        /// Needs no dependencies, so it can be constructed without configuration or network access.
        /// </summary>
        public StubPushNotificationsService()
        {
        }

        /// <summary>
        /// A constant false, so any caller that checks Enabled sees push notifications as switched
        /// off.
        /// </summary>
        public bool Enabled
        {
            get { return false; }
        }

        /// <summary>
        /// Returns the shared Task.CompletedTask, so nothing is allocated per call. A null args
        /// value is accepted because it is never read.
        /// </summary>
        public Task CommentsChanged(CommentsChangedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceInvited(IEnumerable<User> users, WorkspaceInvitedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceDeleted(WorkspaceDeletedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceInvitationDeleted(IEnumerable<User> users, WorkspaceInvitationDeletedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceChanged(WorkspaceChangedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceLeave(WorkspaceLeaveArgs args)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceArchived(WorkspaceArchivedArgs args)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Because users is never enumerated, the deferred author and pending-invite filters built
        /// in MentionsService never run when this stub is in use.
        /// </summary>
        public Task UsersMentioned(IEnumerable<User> users, UserMentionedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task ProjectChanged(ProjectChangedArgs payload)
        {
            return Task.CompletedTask;
        }

        public Task WorkspaceActivityEvent(WorkspaceActivityEventArgs args)
        {
            return Task.CompletedTask;
        }

        public Task CreateProject(CreateProjectArgs args)
        {
            return Task.CompletedTask;
        }

        public Task ProjectMoved(ProjectMovedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task ProjectDeleted(ProjectDeletedArgs args)
        {
            return Task.CompletedTask;
        }

        public Task CreateFolder(CreateFolderArgs args)
        {
            return Task.CompletedTask;
        }

        public Task RenameFolder(RenameFolderArgs args)
        {
            return Task.CompletedTask;
        }

        public Task DeleteFilesystemItems(DeleteFilesystemItemsArgs args)
        {
            return Task.CompletedTask;
        }

        public Task MoveFilesystemItems(MoveFilesystemItemsArgs args)
        {
            return Task.CompletedTask;
        }

        public Task UpdateAccessLevel(UpdateAccessLevelArgs args)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Organization-level events are dropped in the same way as workspace and project events;
        /// no member of this class has side effects.
        /// </summary>
        public Task LeaveOrDeleteUsersFromOrganization(LeaveOrDeleteUsersFromOrganizationArgs args)
        {
            return Task.CompletedTask;
        }

        public Task DeleteOrganization(DeleteOrganizationArgs args)
        {
            return Task.CompletedTask;
        }

        public Task RenameOrganization(RenameOrganizationArgs args)
        {
            return Task.CompletedTask;
        }

        public Task UserOrganizationAccessChanged(UserOrganizationAccessChangedArgs args)
        {
            return Task.CompletedTask;
        }
    }
}
