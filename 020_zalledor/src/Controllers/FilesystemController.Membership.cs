/*
 * Membership and lifecycle actions for shared workspaces, represented as Filesystem entities:
 * removing shared users, toggling user-only access, deleting a workspace or items in it, answering
 * invitations, transferring ownership, leaving, and reading security settings. Most actions
 * receive the workspace already loaded by the FilesystemLoad filter, reject it if it is missing or
 * soft-deleted, and check the caller's rights before changing anything. Changes go through the
 * request's NHibernate session from _DbSessionManager, so deletes and property changes are only
 * queued there. After those changes, feed entries and push notifications tell the affected users.
 * The private tree helpers authenticate a user from form fields and return that user's filtered
 * file tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zalledor.Authentication;
using zalledor.Security;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using NHibernate;
using System.Net.Http;
using ValdeRo.Config;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Controllers
{
    public partial class FilesystemController : BaseController
    {
        /// <summary>
        /// Removes shared members from a workspace. If removeAllUsers is set, every share mapping
        /// is removed and usersToRemove is ignored; otherwise only the listed users are removed.
        /// When both are unset, nothing is deleted, but the method still succeeds and pushes to an
        /// empty user list.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> UnshareFilesystem(User currentUser, string filesystemId, Filesystem filesystem, List<Guid> usersToRemove, bool removeAllUsers)
        {
            // Rejects a missing workspace, the user's default workspace, and a soft-deleted one,
            // with the same message.
            if (filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("Filesystem is invalid."));
            }

            // Removing everyone needs the owner or a sub-instance admin. Removing named users is
            // checked per target below through GetUserPermissions.
            if (removeAllUsers && currentUser != filesystem.User && !currentUser.IsSubInstanceAdmin(filesystem.SubInstanceId))
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "You do not have sufficient permission for this action."
                });
            }

            ISession session = _DbSessionManager.Current();
            // Shortcut ids are gathered once so notifications that target any shortcut of this
            // workspace can be removed along with those that target the workspace itself.
            List<Guid> shortcutsOfFilesystemsWeAreUnsharingIds = filesystem.GetAllShortcuts(session).Select(s => s.Id).ToList();
            List<User> unsharedUsers = new List<User>();
            // Feed calls are started inside the loops and awaited together later, so several
            // removals do not wait on each other.
            List<Task> workspaceTasks = new List<Task>();

            List<Notification> notificationsToRemove = new List<Notification>();
            if (removeAllUsers)
            {
                IList<SharedFilesystemMapping> mappings = SharedFilesystemMapping.GetMappingsForFilesystem(
                    filesystem,
                    session,
                    true);
                foreach (SharedFilesystemMapping mapping in mappings)
                {
                    session.Delete(mapping);
                    unsharedUsers.Add(mapping.User);
                    // Each removed user gets a "Left" feed entry, recorded as if they had left the
                    // workspace.
                    workspaceTasks.Add(_FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Left, filesystem, mapping.User));
                }

                // In this branch notifications are looked up by target with the current user's id.
                // The per-user branch below queries by each removed user's id instead.
                notificationsToRemove.AddRange(Notification.GetNotificationsByTargetId(filesystem.Id, session, currentUser.Id));
                notificationsToRemove.AddRange(
                    Notification.GetNotificationsByTargetIds(shortcutsOfFilesystemsWeAreUnsharingIds, session, currentUser.Id));
            }
            else if (usersToRemove != null)
            {
                // Mappings are only collected while checking, and deleted after every target
                // passes. A refused target part way through the list returns before any mapping is
                // queued for deletion.
                List<SharedFilesystemMapping> mappingsToRemove = new List<SharedFilesystemMapping>();
                SharedFilesystemMapping currentUserMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
                // The caller's mapping and type do not depend on the target, so they are resolved
                // once outside the loop.
                User.UserType currentUserType = currentUser.GetType(filesystem.SubInstanceId);
                foreach (Guid userToRemove in usersToRemove)
                {
                    User targetUser = ValdeRo.Model.NH.User.GetUserByGuid(userToRemove, session, true);
                    // Self-removal is refused here. Leaving goes through UnjoinShare, which also
                    // handles ownership.
                    if (currentUser == targetUser)
                    {
                        return Json(new ResponseObject { success = false, message = "Use Leave Workspace if you want to remove yourself." });
                    }

                    SharedFilesystemMapping targetUsersMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(targetUser, filesystem, session);
                    WorkspaceUserPermissions workspaceUserPermissions = _FilesystemService.GetUserPermissions(
                        filesystem,
                        new GetUserPermissionsOptions
                        {
                            CurrentUser = currentUser,
                            CurrentUserType = currentUserType,
                            CurrentUserSharedFsMapping = currentUserMapping,
                            TargetUser = targetUser,
                            TargetUserType = targetUser.GetType(filesystem.SubInstanceId),
                            TargetUserSharedFsMapping = targetUsersMapping
                        });

                    // A single target the caller may not remove fails the whole request, with no
                    // partial removal.
                    if (!workspaceUserPermissions.CanBeRemoved)
                    {
                        return Json(new ResponseObject { success = false, message = "You do not have sufficient permission for this action." });
                    }

                    mappingsToRemove.Add(targetUsersMapping);
                }

                foreach (SharedFilesystemMapping m in mappingsToRemove)
                {
                    session.Delete(m);
                    unsharedUsers.Add(m.User);
                    workspaceTasks.Add(_FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Left, filesystem, m.User));

                    notificationsToRemove.AddRange(
                        Notification.GetNotificationsByUserAndTargetId(m.User.Id, filesystem.Id, session));
                    notificationsToRemove.AddRange(
                        Notification.GetNotificationsByUserAndTargetIds(m.User.Id, shortcutsOfFilesystemsWeAreUnsharingIds, session));
                }
            }

            // All feed writes must finish before the notification deletes are queued and the push
            // is sent.
            await Task.WhenAll(workspaceTasks);

            foreach (Notification n in notificationsToRemove)
            {
                session.Delete(n);
            }

            // Only the users actually unshared are told that their invitation or membership is
            // gone.
            await _PushNotificationsService.WorkspaceInvitationDeleted(unsharedUsers, new WorkspaceInvitationDeletedArgs { FilesystemId = filesystem.Id });
            return Json(new ResponseObject { success = true });
        }

        /// <summary>
        /// Turns the workspace's UserViewOnly flag on or off. Only the owner or a sub-instance
        /// admin may do this. The per-file access salts are kept in step with the flag.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public ActionResult SetUserOnly(User currentUser, string filesystemId, Filesystem filesystem, bool userOnly)
        {
            ISession session = _DbSessionManager.Current();
            Guid subInstanceId = HostUrlFunctions.GetSubInstanceGuid(this.HttpContext);

            if (filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("Filesystem is invalid."));
            }

            if (currentUser != filesystem.User && !currentUser.IsSubInstanceAdmin(filesystem.SubInstanceId))
            {
                return Json(new ResponseObject { success = false, message = "You must be the owner of the workspace to adjust security preferences." });
            }

            // Asking for the current value is a successful no-op, and the files are not touched.
            if (userOnly == filesystem.UserViewOnly)
            {
                return Json(new ResponseObject { success = true });
            }

            filesystem.UserViewOnly = userOnly;
            IList<FilesystemNode> filesystemFiles = FilesystemNode.GetFilesForFilesystem(filesystem, true, session);
            foreach (FilesystemNode f in filesystemFiles)
            {
                // When turning on, every file's target shortcut must have a salt. Existing salts
                // are kept rather than replaced.
                if (userOnly)
                {
                    //if we don't have a salt, generate one now
                    if (!f.TargetShortcut.UserAccessSalt.HasValue)
                    {
                        f.TargetShortcut.SetRandomUserAccessSalt();
                    }
                    
                    // Skips the clearing logic, which applies only when turning the flag off.
                    continue;
                }

                // When turning off, shortcuts marked user-only on their own keep their salt. Only
                // the others have it cleared.
                if (!userOnly && !f.TargetShortcut.IsUserOnly)
                {
                    //if turning off and the salt exists, clear it out
                    if (f.TargetShortcut.UserAccessSalt.HasValue)
                    {
                        f.TargetShortcut.UserAccessSalt = null;
                    }
                }
            }

            // Enabling user-only access also drops visitor subscriptions on every shortcut of the
            // workspace.
            if (userOnly)
            {
                List<ShortcutKey> shortcutKeys = filesystem.GetAllShortcuts(session).ToList();
                Notification.DeleteAllVisitorSubscriptionsForShortcuts(shortcutKeys, session);
            }

            return Json(new ResponseObject { success = true });
        }

        /// <summary>
        /// Only a null workspace is rejected here. Permission, default-workspace and deleted-state
        /// rules are left to FilesystemService.Delete, whose result is passed straight back.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> DeleteFilesystem(User currentUser, string filesystemId, Filesystem filesystem)
        {
            if (filesystem == null)
            {
                return Json(ResponseObject.FailWithMessage("Filesystem is invalid."));
            }

            FilesystemActionResult result = await _FilesystemService.Delete(currentUser, filesystem);
            return Json(new ResponseObject
            {
                success = result.Success,
                errorMessage = result.ErrorMessage
            });
        }

        /// <summary>
        /// Accepts or declines a pending invitation for the current user. A user with no share
        /// mapping for this workspace gets a plain failure.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> InviteRespond(User currentUser, string filesystemId, Filesystem filesystem, bool accept)
        {
            ISession session = _DbSessionManager.Current();
            SharedFilesystemMapping sharedFilesystemMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
            if (sharedFilesystemMapping == null)
            {
                return Json(ResponseObject.Fail);
            }

            // Any value in Accepted, true or false, means the invitation was already answered, so
            // a second answer is refused.
            if (sharedFilesystemMapping.Accepted.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("Invitation has already been responded to, please refresh."));

            }

            await _FilesystemService.InviteRespond(currentUser, filesystem, sharedFilesystemMapping, accept);
            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// The attribute admits workspace viewers, but only the owner or a sub-instance admin gets
        /// past the check below. The method returns the updated workspace object.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [LicenseCheck]
        public async Task<ActionResult> UpdateFilesystemOwner(User currentUser, string filesystemId, Filesystem filesystem, Guid newOwnerId)
        {
            if (filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("Filesystem is invalid."));
            }

            bool currentUserIsFilesystemOwner = filesystem.User == currentUser;
            bool currentUserIsSubInstanceAdmin = currentUser.IsSubInstanceAdmin(filesystem.SubInstanceId);
            bool sufficientPermissions = currentUserIsSubInstanceAdmin || currentUserIsFilesystemOwner;

            if (!sufficientPermissions)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            ISession session = _DbSessionManager.Current();
            Guid subInstanceId = HostUrlFunctions.GetSubInstanceGuid(this.HttpContext);
            User newOwner = ValdeRo.Model.NH.User.GetUserByGuid(newOwnerId, session, false);
            if (newOwner == null)
            {
                return Json(ResponseObject.FailWithMessage("That user doesn't exist."));
            }

            // The new owner must belong to the workspace's sub-instance, found through their
            // UserToSubInstance records.
            UserToSubInstance uts = newOwner.UserToSubInstances.FirstOrDefault(uts => uts.SubInstance.Id == filesystem.SubInstanceId);
            if (uts == null)
            {
                return Json(ResponseObject.FailWithMessage($"{newOwner} is not a member of the organization.")); 
            }

            // Guests (Visitor type) cannot own a workspace.
            if (uts.Type == ValdeRo.Model.NH.User.UserType.Visitor)
            {
                return Json(ResponseObject.FailWithMessage("The guest cannot be the owner of the workspace."));
            }

            // An owner does not keep a share mapping, so any mapping the new owner had as a member
            // is deleted.
            SharedFilesystemMapping newOwnerMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(newOwner, filesystem, session);
            if (newOwnerMapping != null)
            {
                session.Delete(newOwnerMapping);
            }

            User oldOwner = filesystem.User;
            // Transferring to the current owner fails, with a message phrased for whether that
            // owner is the caller.
            if (oldOwner == newOwner)
            {
                if(newOwner == currentUser)
                {
                    return Json(ResponseObject.FailWithMessage($"You are already the owner of this workspace."));
                }

                return Json(ResponseObject.FailWithMessage($"This user is already the owner of this workspace."));
            }
            
            filesystem.User = newOwner;
            // The previous owner stays in the workspace as a member through a new mapping created
            // with the new owner as sharer. It is marked accepted so it is not left as a pending
            // invitation.
            SharedFilesystemMapping oldOwnerMapping = SharedFilesystemMapping.CreateMapping(oldOwner, filesystem, newOwner, String.Empty, false, session);
            oldOwnerMapping.Accepted = true;
            
            // The pre-calculated state is built for this one workspace only, just to shape the
            // response.
            FilesystemsPreCalculatedState allFilesystemsState = await _FilesystemService.GetFilesystemsPreCalculatedState(
                new List<Filesystem>(1) {filesystem}, 
                session);

            ShortcutKey shortcutKey = ShortcutKey.GetFilesystemRootShortcut(filesystem, session);
            // The response shows the workspace as the current user now sees it after the transfer.
            FilesystemJs fsj = FilesystemService.GetObjectForFilesystem(currentUser, filesystem, allFilesystemsState, shortcutKey);
            return Json(new ResponseObject<FilesystemJs> { success = true, data = fsj });
        }

        /// <summary>
        /// Lets the current user leave a workspace. A member must have a share mapping. The owner
        /// must name a new owner in newOwner, and leaves with no mapping at all, so unlike
        /// UpdateFilesystemOwner they do not stay as a member.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [LicenseCheck]
        public async Task<ActionResult> UnjoinShare(User currentUser, string filesystemId, Filesystem filesystem, Guid? newOwner = null)
        {
            if (filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn.HasValue)
            {
                return Json(new ResponseObject { success = false, message = "Filesystem is invalid." });
            }
            
            ISession session = _DbSessionManager.Current();
            Guid subInstanceId = HostUrlFunctions.GetSubInstanceGuid(this.HttpContext);

            SharedFilesystemMapping filesystemMapping = null;
            // For a non-owner, the mapping is both the proof of membership and the record deleted
            // below.
            if (filesystem.User != currentUser)
            {
                filesystemMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
                if (filesystemMapping == null)
                {
                    return Json(ResponseObject.FailWithMessage("Can't leave workspace you haven't joined."));
                }
            }

            if (filesystem.User == currentUser)
            {
                // Both null and Guid.Empty count as no new owner chosen.
                if (!newOwner.HasValue ||  newOwner == Guid.Empty)
                {
                    return Json(ResponseObject.FailWithMessage("You are the owner of this workspace. Please select the new owner of the workspace before leaving."));
                }

                User newOwnerUser = ValdeRo.Model.NH.User.GetUserByGuid(newOwner.Value, session, false);
                if (newOwnerUser == null)
                {
                    return Json(ResponseObject.FailWithMessage("You are the owner of this workspace. Please select the new owner of the workspace before leaving."));
                }

                if (newOwnerUser == currentUser)
                {
                    return Json(ResponseObject.FailWithMessage("Please select someone other than yourself as the new owner."));
                }

                // The type is taken for the workspace's sub-instance. Unknown means not a member;
                // guests and read-only users are also refused as owners.
                User.UserType newOwnerType = newOwnerUser.GetType(filesystem.SubInstanceId);
                if (newOwnerType == ValdeRo.Model.NH.User.UserType.Unknown)
                {
                    return Json(ResponseObject.FailWithMessage($"{newOwnerUser.Email} is not a member of the organization."));
                }

                if (newOwnerType == ValdeRo.Model.NH.User.UserType.Visitor)
                {
                    return Json(ResponseObject.FailWithMessage("The guest cannot be the owner of the workspace."));
                }

                if (newOwnerType == ValdeRo.Model.NH.User.UserType.ReadOnly)
                {
                    return Json(ResponseObject.FailWithMessage("The selected user currently has viewer only permissions."));
                }

                // All workspace files move to the new owner, so their file limit is checked
                // against the full count. A non-null result is a ready failure response and is
                // returned as it is.
                int numFilesInWorkspace = FilesystemNode.GetNumberOfFilesForFilesystem(filesystem, false, session);
                ActionResult storageChecks = this.CheckDestinationUserFileLimit(currentUser, newOwnerUser, filesystem.SubInstanceId, numFilesInWorkspace, session, true);
                if (storageChecks != null)
                {
                    return storageChecks;
                }

                // As in UpdateFilesystemOwner, the incoming owner's member mapping is removed.
                SharedFilesystemMapping fsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(newOwnerUser, filesystem, session);
                if (fsMapping != null)
                {
                    session.Delete(fsMapping);
                }
                
                filesystem.User = newOwnerUser;
            }

            //delete our own mapping if there is one
            if (filesystemMapping != null)
            {
                session.Delete(filesystemMapping);
            }

            await _FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Left, filesystem, currentUser);

            // Only the leaving user's notifications are removed: those on the workspace and those
            // on any of its shortcuts.
            List<Notification> notificationsToRemove = Notification.GetNotificationsByUserAndTargetId(currentUser.Id, filesystem.Id, session).ToList();
            List<Guid> shortcutsOfFilesystemsWeAreLeaving = filesystem.GetAllShortcuts(session).Select(s => s.Id).ToList();
            notificationsToRemove.AddRange(
                Notification.GetNotificationsByUserAndTargetIds(currentUser.Id, shortcutsOfFilesystemsWeAreLeaving, session));
            foreach (Notification n in notificationsToRemove)
            {
                session.Delete(n);
            }

            VarsJs returnData = new VarsJs();
            // The caller's file count is recalculated after leaving, for the sub-instance of the
            // request host, and returned so the client can update its counter.
            returnData.Vars.Add("userEntryCount", FilesystemNode.GetNumberOfFilesForUser(currentUser, subInstanceId, false, false, session).ToString());

            await _PushNotificationsService.WorkspaceLeave(new WorkspaceLeaveArgs(filesystem.Id, currentUser.Id));
            return Json(new ResponseObject<VarsJs>() { success = true, data = returnData });
        }

        /// <summary>
        /// Deletes folders and files (given by shortcut strings) from one workspace. There is no
        /// FilesystemLoad filter here, so the workspace is loaded from the request body and write
        /// access is checked through the "Filesystem.Write" policy.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> DeleteFilesystemItems(User currentUser, DeleteFilesystemItemsRequest request)
        {
            ISession session = _DbSessionManager.Current();
            Filesystem filesystem = Filesystem.GetFilesystemByGuid(request.FilesystemId, session);
            if (filesystem == null || filesystem.DeletedOn.HasValue)
            {
                return Json(ResponseObject.Fail);
            }

            AuthorizationResult filesystemPermissions = await _AuthorizationService.AuthorizeAsync(this.HttpContext.User, filesystem, "Filesystem.Write");
            if (!filesystemPermissions.Succeeded)
            {
                // A failed policy check is turned into a typed error for the workspace's
                // sub-instance, not a plain message.
                RpErrorTypes errorType = FilesystemAuthorizationUtils.GetErrorType(filesystemPermissions);
                return Json(AuthorizationResponseObject.Fail(filesystem.SubInstanceId.ToString(), errorType));
            }

            List<string> errors = new List<string>();

            // Requested folder ids that match no node are collected as errors, not reported one at
            // a time.
            Dictionary<Guid, FilesystemNode> fsFolders = FilesystemNode.GetNodesByIds(request.Folders, session).ToDictionary(d => d.Id);
            foreach (Guid folderId in request.Folders)
            {
                if (!fsFolders.ContainsKey(folderId))
                {
                    errors.Add("Folder was not found.");
                }
            }

            // Files are found by their target shortcut string, and unknown shortcuts are collected
            // as errors in the same way.
            IList<FilesystemNode> shortcutsOrFiles = FilesystemNode.GetFromTargetShortcut(request.Shortcuts, session);
            Dictionary<string, FilesystemNode> shortcutKeysByShortcut = shortcutsOrFiles.ToDictionary(node => node.TargetShortcut.Shortcut);
            foreach (string shortcut in request.Shortcuts)
            {
                if (!shortcutKeysByShortcut.ContainsKey(shortcut))
                {
                    errors.Add($"{shortcut}: The prototype was not found.");
                }
            }

            // Any missing item stops the whole request before deletion. For example, two unknown
            // folders give "There was a problem." followed by "Folder was not found." twice, one
            // per line.
            if (errors.Any())
            {
                errors.Insert(0, "There was a problem.");
                return Json(ResponseObject.FailWithMessage(string.Join(Environment.NewLine, errors)));
            }

            // Files and folders are deleted together in a single service call.
            IEnumerable<FilesystemNode> items = shortcutsOrFiles.Concat(fsFolders.Values);

            DeleteFilesystemItemsResult result = await _FilesystemService.Delete(currentUser, items, filesystem);

            if (!result.Success)
            {
                // Rolls back the session so nothing the service already queued is written after a
                // failed delete.
                _DbSessionManager.Rollback();
                return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
            }

            // Affected items are identified for the client by shortcut string if they are files
            // and by node id if they are folders, for both the folders and their parents.
            var fromFolders = result.FromFolders.Select(f => f.IsFile ? f.TargetShortcut.Shortcut : f.Id.ToString());
            var fromFoldersParents = result.FromFoldersParents.Select(f => f.IsFile ? f.TargetShortcut.Shortcut : f.Id.ToString());
            var response = new DeleteFilesystemItemsResponse
            {
                FromFilesystemId = filesystem.Id,
                FromFolders = fromFolders.ToList(),
                FromFoldersParents = fromFoldersParents.ToList()
            };

            // The push carries the shortcut keys of the requested files and the requested folders,
            // along with the same response sent to the caller.
            IEnumerable<ShortcutKey> removedShortcuts = shortcutKeysByShortcut.Values.Select(s => s.TargetShortcut);
            await _PushNotificationsService.DeleteFilesystemItems(new DeleteFilesystemItemsArgs
                (filesystem,
                currentUser,
                removedShortcuts,
                fsFolders.Values,
                response));

            return Json(new ResponseObject<DeleteFilesystemItemsResponse> { success = true, data = response });
        }

        /// <summary>
        /// Returns the caller's security settings for a workspace. It is allowed in read-only mode
        /// because it changes nothing.
        /// </summary>
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [FilesystemLoad]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> WorkspaceSecurity(User currentUser, string filesystemId, Filesystem filesystem)
        {
            ISession session = _DbSessionManager.Current();
            if (filesystem == null || filesystem.DeletedOn.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("Invalid filesystem"));
            }

            WorkspaceSecurityJs workspaceSecuritySettings = await _FilesystemService.GetUserWorkspaceSecurity(filesystem, currentUser, session);
            return Json(new ResponseObject<WorkspaceSecurityJs>
            {
                success = true,
                data = workspaceSecuritySettings
            });
        }

        /// <summary>
        /// Authenticates from the Email, Password and AltPassword form fields. A non-null first
        /// item is a ready failure response and is returned as it is; otherwise the authenticated
        /// user's filtered tree is built.
        /// </summary>
        private async Task<ActionResult> QuaratiaGetUserTreeHelper(IFormCollection form, Predicate<FilesystemNode> predicateFunc, bool forViewer = false)
        {
            var authResponse = await _QuaratiaRpAuthentication.AuthenticateForQuaratiaRpAsync(form["Email"], form["Password"], form["AltPassword"]);
            var usernameOrEmailNotFoundResponse = authResponse.Item1;
            User currentUser = authResponse.Item2;
            SsoResponse? ssoResponse = authResponse.Item3;

            if (usernameOrEmailNotFoundResponse != null)
            {
                return Json(usernameOrEmailNotFoundResponse);
            }
            // The null-forgiving operator assumes a user is always present whenever no failure
            // response came back.
            return await GetUserTreeHelper(currentUser!, predicateFunc, forViewer);
     
        }

        /// <summary>
        /// Builds the user's tree, limited by predicateFunc, and wraps it in a success object with
        /// a "tree" property.
        /// </summary>
        private async Task<ActionResult> GetUserTreeHelper(User currentUser, Predicate<FilesystemNode> predicateFunc, bool forViewer = false)
        {
            TreeNodeJs model = await GetUserTree(currentUser, predicateFunc, forViewer);
            return Json(new { success = true, tree = model });
        }
    }
}
