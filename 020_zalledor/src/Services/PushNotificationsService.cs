/*
 * Pushes real-time SignalR notifications about workspaces, projects, folders, comments, mentions
 * and organizations. Each public method addresses a user list, a single user, or a
 * NotificationHubGroup group keyed by filesystem id, shortcut or sub-instance id, and passes the
 * calls to InvokeHubSafely. That helper defers sending until the current HTTP response has
 * completed when a request is in scope, and otherwise sends at once. It logs errors it catches
 * instead of rethrowing. Several methods notify two audiences in sequence, and the bulk delete and
 * move methods fan out into per-shortcut ProjectDeleted or ProjectMoved calls.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Hubs;
using zalledor.Utils;
using Microsoft.AspNetCore.SignalR;

namespace zalledor.Services;

public class PushNotificationsService : IPushNotificationsService {
    private readonly DbSessionManager                                                                                _DbSessionManager;
    private readonly IHttpContextAccessor                                                                            _HttpContextAccessor;
    /// <summary>
    /// Typed hub context: each call on Clients maps to an INotificationsClient method, whose name
    /// is the message name clients receive.
    /// </summary>
    private readonly IHubContext<NotificationsHub, INotificationsClient> _NotificationsHub;

    /// <summary>
    /// Always true, so callers checking this flag will always send.
    /// </summary>
    public bool Enabled => true;

    public PushNotificationsService(DbSessionManager dbSessionManager, IHttpContextAccessor httpContextAccessor, IHubContext<NotificationsHub, INotificationsClient> notificationsHub) {
        _DbSessionManager    = dbSessionManager;
        _HttpContextAccessor = httpContextAccessor;
        _NotificationsHub    = notificationsHub;
    }

    /// <summary>
    /// First sends a personal UserWorkspaceInvited to each invited user, then WorkspaceInvited to
    /// the workspace group. If the first call throws, the second is not sent.
    /// </summary>
    public Task WorkspaceInvited(IEnumerable<User> users, WorkspaceInvitedArgs args) {
        return InvokeHubSafely(async () => {
            // Ids are stringified and lower-cased, for example AB12 becomes ab12. Every
            // user-targeted method here uses the same conversion, so they address users in one
            // format.
            var userIds = users.Select(x => x.Id.ToString().ToLower()).ToList();
            await _NotificationsHub.Clients.Users(userIds).UserWorkspaceInvited(args);
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceInvited(args);
        });
    }

    public Task UpdateAccessLevel(UpdateAccessLevelArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceUpdateAccessLevel(args);
        });
    }

    public Task WorkspaceDeleted(WorkspaceDeletedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceDeleted(args);
        });
    }

    /// <summary>
    /// Same two-step order as WorkspaceInvited: the affected users first, then the workspace group.
    /// </summary>
    public Task WorkspaceInvitationDeleted(IEnumerable<User> users, WorkspaceInvitationDeletedArgs args) {
        return InvokeHubSafely(async () => {
            var userIds = users.Select(x => x.Id.ToString().ToLower()).ToList();
            await _NotificationsHub.Clients.Users(userIds).UserWorkspaceInvitationDeleted(args);
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceInvitationDeleted(args);
        });
    }

    public Task WorkspaceChanged(WorkspaceChangedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceChanged(args);
        });
    }

    public Task WorkspaceLeave(WorkspaceLeaveArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceLeave(args);
        });
    }

    public Task WorkspaceArchived(WorkspaceArchivedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceArchived(args);
        });
    }

    /// <summary>
    /// Mentions reach only the listed users and no group. An empty list still makes one hub call
    /// with no ids.
    /// </summary>
    public Task UsersMentioned(IEnumerable<User> users, UserMentionedArgs args) {
        return InvokeHubSafely(async () => {
            var userIds = users.Select(x => x.Id.ToString().ToLower()).ToList();
            await _NotificationsHub.Clients.Users(userIds).UserMentioned(args);
        });
    }

    public Task UserOrganizationAccessChanged(UserOrganizationAccessChangedArgs args) {
        return InvokeHubSafely(async () => {
            // Targets a single user with the same lower-cased id format as the list-based methods.
            await _NotificationsHub.Clients.User(args.UserId.ToString().ToLower()).UserOrganizationAccessChanged(args);
        });
    }

    /// <summary>
    /// Announced twice: to the workspace group, then to the group built by ShortcutKeyComments, not
    /// by ShortcutKey as ProjectChanged uses.
    /// </summary>
    public Task CommentsChanged(CommentsChangedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceCommentsChanged(args);
            await _NotificationsHub.Clients.Group(NotificationHubGroup.ShortcutKeyComments(args.Shortcut)).ShortcutCommentsChanged(args);
        });
    }

    /// <summary>
    /// Order here is the shortcut group first, then the workspace group, the reverse of
    /// CommentsChanged.
    /// </summary>
    public Task ProjectChanged(ProjectChangedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.ShortcutKey(args.Shortcut)).ShortcutProjectChanged(args);
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceProjectChanged(args);
        });
    }

    public Task WorkspaceActivityEvent(WorkspaceActivityEventArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceFeedActivityEvent(args);
        });
    }

    public Task ProjectMoved(ProjectMovedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.ShortcutKey(args.Shortcut)).ShortcutProjectMoved(args);
        });
    }

    public Task ProjectDeleted(ProjectDeletedArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.ShortcutKey(args.Shortcut)).ShortcutProjectDeleted(args);
        });
    }

    public Task CreateFolder(CreateFolderArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceCreateFolder(args);
        });
    }

    public Task RenameFolder(RenameFolderArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceRenameFolder(args);
        });
    }

    public Task CreateProject(CreateProjectArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceCreateProject(args);
        });
    }

    public Task DeleteFilesystemItems(DeleteFilesystemItemsArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceDeleteFilesystemItems(args);
            // After the workspace message, each shortcut gets its own ProjectDeleted call in
            // sequence. For example, three shortcuts give one workspace message plus three
            // shortcut messages. Each nested call goes through InvokeHubSafely again, so whether
            // it is deferred depends on whether an HttpContext is visible when this action runs.
            // Shortcuts must be non-null.
            if (args.Shortcuts.Count > 0) {
                foreach (var shortcut in args.Shortcuts) {
                    await ProjectDeleted(new ProjectDeletedArgs(shortcut));
                }
            }
        });
    }

    /// <summary>
    /// Same pattern as DeleteFilesystemItems, sending one ProjectMoved per shortcut after the
    /// workspace message.
    /// </summary>
    public Task MoveFilesystemItems(MoveFilesystemItemsArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Workspace(args.FilesystemId)).WorkspaceMoveFilesystemItems(args);
            if (args.Shortcuts.Count > 0) {
                foreach (var shortcut in args.Shortcuts) {
                    await ProjectMoved(new ProjectMovedArgs(shortcut));
                }
            }
        });
    }

    /// <summary>
    /// Organization events target the group keyed by SubInstanceId instead of a workspace group.
    /// </summary>
    public Task LeaveOrDeleteUsersFromOrganization(LeaveOrDeleteUsersFromOrganizationArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Organization(args.SubInstanceId)).OrganizationLeaveOrDeleteUsersFromOrganization(args);
        });
    }

    public Task DeleteOrganization(DeleteOrganizationArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Organization(args.SubInstanceId)).OrganizationDeleteOrganization(args);
        });
    }

    public Task RenameOrganization(RenameOrganizationArgs args) {
        return InvokeHubSafely(async () => {
            await _NotificationsHub.Clients.Group(NotificationHubGroup.Organization(args.SubInstanceId)).OrganizationRenameOrganization(args);
        });
    }

    /// <summary>
    /// Every public method funnels through here. The returned Task does not mean the message was
    /// delivered: with a request in scope it completes once the callback is registered.
    /// </summary>
    private async Task InvokeHubSafely(Func<Task> action) {
        try {
            var context = _HttpContextAccessor.HttpContext;
            if (context != null) {
                // OnCompleted runs the callback after the response has been sent, so sending never
                // delays the HTTP reply.
                context.Response.OnCompleted(async () => {
                    await action();
                });
            }
            else {
                // With no request in scope, for example background work, the message is sent
                // immediately and awaited.
                await action();
            }
        }
        catch (Exception e) {
            // Errors are logged and swallowed, so callers never see a failure. Only exceptions
            // raised while registering or during the direct call reach here, because a deferred
            // callback runs after this method has returned.
            Log.Error("Error sending SignalR message", e);
        }
    }
}
