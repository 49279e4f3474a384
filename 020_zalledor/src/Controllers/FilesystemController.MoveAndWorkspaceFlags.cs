/*
 * Handles workspace actions: moving folders and shortcut-backed nodes into another folder or
 * filesystem, archiving and favouriting a workspace, switching a member's review-only flag, and
 * suggesting workspaces for an organization. Each action takes the current database session from
 * _DbSessionManager, loads and validates the entities it needs, and checks permission before
 * changing state. Permission comes from _AuthorizationService, _FilesystemService or the caller's
 * user type. Archive, review-only and move changes are then reported through _FeedService and/or
 * _PushNotificationsService. Every action answers with a ResponseObject wrapped in Json, and the
 * move action rolls the session back when the move service reports failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using zalledor.Authentication;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Config.Utils.Linq;
using ValdeRo.Model.NH;
using ValdeRo.Shared;
using ValdeRo.Shared.Models;
using NHibernate;
using zalledor.Services;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using User = ValdeRo.Model.NH.User;
using zalledor.Security;

namespace zalledor.Controllers
{
    public partial class FilesystemController : BaseController
    {
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> MoveFilesystemItems(User currentUser, MoveFilesystemItemsRequest request)
        {
            // All lookups in this action share this session, and the Rollback further down is
            // called on the same manager when the move fails.
            var session = _DbSessionManager.Current();

            // A missing or soft-deleted source filesystem fails with no message, before the
            // destination or any permission is examined.
            var filesystem = Filesystem.GetFilesystemByGuid(request.FilesystemId, session);
            if (filesystem is null || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.Fail);
            }

            FilesystemNode destination;
            // request.To can name three things. When it is a GUID, it is either the source
            // filesystem's own ID (meaning its root folder), a node ID or another filesystem's ID.
            // When it is not a GUID, it is a shortcut string. Example: To equal to FilesystemId
            // resolves straight to the source root without a node lookup.
            if (Guid.TryParse(request.To, out var destinationId))
            {
                if (request.FilesystemId == destinationId)
                {
                    destination = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
                }
                else
                {
                    // A node ID is tried first, and the GUID is treated as a filesystem ID only
                    // when no node matches.
                    destination = FilesystemNode.GetNodeById(destinationId, session);

                    // If it wasn't a node ID, maybe it was a root filesystem-based folder ID (used by filesystem list in App UI).
                    if (destination is null)
                    {
                        var destinationFilesystem = Filesystem.GetFilesystemByGuid(destinationId, session);
                        if (destinationFilesystem is not null)
                        {
                            destination = FilesystemNode.GetRootFolderForFilesystem(destinationFilesystem, session);
                        }
                    }
                }
            }
            else
            {
                // Non-GUID text is resolved as a shortcut; if it matches nothing, destination
                // stays null and is rejected below.
                destination = FilesystemNode.GetFromTargetShortcut(request.To, session);
            }

            // Write access on the source is checked before the destination is validated, so a
            // caller without it gets the permission message even when the destination is also bad.
            var authorizationResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, filesystem, "Filesystem.Write");
            if (!authorizationResult.Succeeded)
            {
                return Json(ResponseObject.FailWithMessage("Insufficient permissions"));
            }

            if (destination is null || destination.DeletedOn != null)
            {
                return Json(ResponseObject.FailWithMessage("Destination folder is invalid"));
            }

            // The destination may lie in another filesystem, so write access is checked again
            // against the destination's own filesystem.
            authorizationResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, destination.Filesystem, "Filesystem.Write");
            if (!authorizationResult.Succeeded)
            {
                return Json(ResponseObject.FailWithMessage("Insufficient permissions at destination"));
            }

            var errorList = new List<string>();

            // Loaded folders are keyed by Id so each requested ID can be checked, and every ID
            // with no loaded node adds one error line.
            var fsFolders = FilesystemNode.GetNodesByIds(request.Folders, session)
                                          .ToDictionary(d => d.Id);
            foreach (var fsNodeId in request.Folders)
            {
                if (!fsFolders.ContainsKey(fsNodeId))
                {
                    errorList.Add("Folder was not found.");
                }
            }

            // Shortcut strings are resolved to nodes and keyed by their shortcut so each requested
            // shortcut can be checked. A missing one is reported with its own text.
            var shortcutKeyNodes = FilesystemNode.GetFromTargetShortcut(request.Shortcuts, session);
            var protos = shortcutKeyNodes.ToDictionary(node => node.TargetShortcut.Shortcut);
            foreach (var protoId in request.Shortcuts)
            {
                if (!protos.ContainsKey(protoId))
                {
                    errorList.Add($"{protoId}: The prototype was not found.");
                }
            }

            // All lookup errors are gathered before anything changes, then returned together under
            // a heading line, one per line. Example: two missing folders give three lines.
            if (errorList.Any())
            {
                errorList.Insert(0, "There was a problem.");
                var errorString = String.Join(Environment.NewLine, errorList);

                return Json(ResponseObject.FailWithMessage(errorString));
            }

            // Shortcut nodes come first, then folders, and this order is kept unless InsertOrder
            // reorders it.
            var nodes = shortcutKeyNodes.Concat(fsFolders.Values);

            // A cross-organization move is one whose destination filesystem has a different
            // sub-instance that is not Guid.Empty. Moves into a filesystem with an empty
            // sub-instance ID skip this check.
            bool isTargetNewCloudPlusFilesystem = (destination.Filesystem.SubInstanceId != filesystem.SubInstanceId && destination.Filesystem.SubInstanceId != Guid.Empty);
            if (isTargetNewCloudPlusFilesystem)
            {
                var targetOrg = SubInstance.GetSubInstanceByGuid(destination.Filesystem.SubInstanceId, session);
                // The document and whiteboard counts of the moved nodes go to the policy so it can
                // judge the move into the target organization.
                var projectCount = CloudPlusUtilities.GetCloudPlusProjectCount(nodes, session);
                var operation = new MoveCloudPlusItemsOperation
                {
                    Organization = targetOrg,
                    Filesystem = destination.Filesystem,
                    DocumentCount = projectCount.DocumentCount,
                    WhiteboardCount = projectCount.WhiteboardCount,
                };
                var newCloudPlusProductTypeAuthorizationResult = await _AuthorizationService.AuthorizeAsync(HttpContext.User, operation, "MoveFilesystemItemsOperation.Move");

                if (!newCloudPlusProductTypeAuthorizationResult.Succeeded)
                {
                    // The failure payload names the target organization and filesystem with
                    // FileType.Document and a Move request type, so the client receives a
                    // CloudPlusRequired error rather than a plain message.
                    var targetSubInstance = SubInstance.GetSubInstanceByGuid(destination.Filesystem.SubInstanceId, session);

                    RpErrorTypes errorType = RpErrorTypes.CloudPlusRequired;
                    var payloadData = new CloudPlusCountChangeErrorPayload()
                    {
                        OrganizationId = targetSubInstance.Id.ToString(),
                        OrganizationName = targetSubInstance.DisplayName,
                        FilesystemName = destination.Filesystem.Name,
                        FileType = FileType.Document,
                        RequestType = CloudPlusCountChangeRequestType.Move
                    };
                    var cloudPlusDocumentPermissionErrorResponse = AuthorizationResponseObject.Fail(errorType, payloadData);

                    return Json(cloudPlusDocumentPermissionErrorResponse);
                }
            }

            // InsertOrder lists keys in the wanted order. A file node is keyed by its shortcut and
            // any other node by its Id string, so the keys must follow that rule to match.
            if (request.InsertOrder != null)
                nodes = nodes.OrderBySequence(request.InsertOrder, node => node.NodeType == FilesystemNode.Type.File ? node.TargetShortcut.Shortcut : node.Id.ToString());

            FilesystemNode referenceNode = null;
            // InsertAfter is tried as a shortcut parameter first, then as a node GUID. Text that
            // is neither, or that matches nothing, leaves referenceNode null.
            if (!string.IsNullOrEmpty(request.InsertAfter))
            {
                ShortcutParameter shortcutParameter;
                if (ShortcutParameter.TryParse(request.InsertAfter, out shortcutParameter))
                {
                    referenceNode = FilesystemNode.GetFromTargetShortcut(shortcutParameter, session);
                }
                else if (Guid.TryParse(request.InsertAfter, out var referenceId))
                {
                    referenceNode = FilesystemNode.GetNodeById(referenceId, session);
                }
            }
            // Without an explicit location, the items go to the end.
            var insertLocation = request.InsertLocation ?? InsertLocation.End;

            // Distinct drops repeated node objects, such as one item requested twice, before the
            // service moves them.
            nodes = nodes.Distinct();
            var result = await _FilesystemService.Move(currentUser, nodes, filesystem, destination, referenceNode, insertLocation);
            if (!result.Success)
            {
                // A failed move rolls back the session so partial changes are not kept, and the
                // service's error message is returned.
                _DbSessionManager.Rollback();
                return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
            }

            // Moved items and their former parents are reported with the same key rule as
            // InsertOrder: shortcut for files, Id otherwise.
            var fsFoldersList = result.FromFolders.Select(f => f.IsFile ? f.TargetShortcut.Shortcut : f.Id.ToString());
            var fsFolderParents = result.FromFoldersParents.Select(f => f.IsFile ? f.TargetShortcut.Shortcut : f.Id.ToString());
            // The destination's parent is named by its shortcut when it has one, else by its Id.
            // With no parent, the destination filesystem's Id is used, matching the
            // filesystem-based root folder IDs accepted above.
            string fsTargetParentId = result.DestinationParent != null ? result.DestinationParent.TargetShortcut?.Shortcut ?? result.DestinationParent.Id.ToString() : destination.Filesystem.Id.ToString();

            var response = new MoveFilesystemItemsResponse
            {
                FromFilesystemId = filesystem.Id,
                ToFilesystemId = destination.Filesystem.Id,
                ToFilesystemName = destination.Filesystem.Name,
                ToFilesystemRootFolder = destination.IsRoot,
                ToFolderId = destination.IsFile ? destination.TargetShortcut?.Shortcut : destination.Id.ToString(),
                ToFolderName = destination.Name,
                ToFolderParentId = fsTargetParentId,
                FromFolders = fsFoldersList.ToList(),
                FromFoldersParents = fsFolderParents.ToList()
            };

            // The push notification gets the moved shortcuts and folders as separate lists, plus
            // the response object returned below.
            var protoArray = shortcutKeyNodes.Select(node => node.TargetShortcut);
            var args = new MoveFilesystemItemsArgs(filesystem, currentUser, protoArray, fsFolders.Values, response);
            await _PushNotificationsService.MoveFilesystemItems(args);

            return Json(new ResponseObject<MoveFilesystemItemsResponse>
            {
                success = true,
                data = response
            });
        }

        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [LicenseCheck]
        public async Task<ActionResult> ArchiveWorkspace(User currentUser, string filesystemId, Filesystem filesystem, bool archive)
        {
            // The default filesystem cannot be archived, nor can a missing or deleted one.
            if (filesystem is null || filesystem.IsDefault() || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.FailWithMessage("Filesystem is invalid."));
            }

            var session = _DbSessionManager.Current();

            // Ownership compares the filesystem's User with the caller. The caller's type is taken
            // for the filesystem's sub-instance, and Reviewers are refused outright.
            var isOwnFilesystem = (filesystem.User == currentUser);
            var fsPermissionType = currentUser.GetType(filesystem.SubInstanceId);
            var canArchiveSharedfs = fsPermissionType != ValdeRo.Model.NH.User.UserType.Reviewer;
            if (!canArchiveSharedfs)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }
            // Only an Admin archiving a filesystem they do not own needs an accepted share
            // mapping. Owners, other non-reviewer types and any unarchive pass without one.
            // Example: an Admin whose share has Accepted not true is refused.
            if (archive && !isOwnFilesystem && fsPermissionType == ValdeRo.Model.NH.User.UserType.Admin)
            {
                var sharedFsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
                if (sharedFsMapping is null || sharedFsMapping.Accepted != true)
                {
                    return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
                }
            }

            // The flag is set on the loaded entity, and the feed entry and push notification both
            // carry the archive direction.
            filesystem.IsArchived = archive;

            await _FeedService.Workspace(session, archive ? WorkspaceItem.WorkspaceAction.Archived : WorkspaceItem.WorkspaceAction.Unarchived, filesystem, currentUser);
            await _PushNotificationsService.WorkspaceArchived(new WorkspaceArchivedArgs(filesystem, archive, currentUser));

            return Json(ResponseObject.Success);
        }

        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [LicenseCheck]
        public ActionResult FavoriteWorkspace(User currentUser, string filesystemId, Filesystem filesystem, bool favorite)
        {
            // Same validity rule as archiving: a missing, default or deleted filesystem fails.
            if (filesystem is null || filesystem.IsDefault() || filesystem.DeletedOn != null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Filesystem is invalid."
                });
            }

            var session = _DbSessionManager.Current();

            // The favorite argument sets or clears the caller's own favourite, with no permission
            // check here beyond the attributes.
            UserFilesystemProperty.SetUserFavoriteFilesystem(currentUser, filesystem, favorite, session);

            return Json(ResponseObject.Success);
        }
        
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public ActionResult SetReviewerOnly(User currentUser, string filesystemId, Filesystem filesystem, Guid userToChange, bool isReviewOnly)
        {
            if (filesystem is null || filesystem.IsDefault() || filesystem.DeletedOn != null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Filesystem is invalid."
                });
            }

            var session = _DbSessionManager.Current();

            var subInstanceId = filesystem.SubInstanceId;
            var requestingSubInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
            // The user is looked up by GUID, and an unknown GUID returns an error before any share
            // mapping is read.
            var targetUser = ValdeRo.Model.NH.User.GetUserByGuid(userToChange, session, true);
            if (targetUser == null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Invalid user."
                });
            }

            var sharedFsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
            var targetSharedFsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(targetUser, filesystem, session);
            
            // The filesystem service decides the change from both users' types in this
            // filesystem's sub-instance and from their share mappings.
            var permissions = _FilesystemService.GetUserPermissions(filesystem,
                new GetUserPermissionsOptions
                {
                    CurrentUser               = currentUser,
                    CurrentUserType           = currentUser.GetType(subInstanceId),
                    CurrentUserSharedFsMapping  = sharedFsMapping,
                    TargetUser                = targetUser,
                    TargetUserType            = targetUser.GetType(subInstanceId),
                    TargetUserSharedFsMapping = targetSharedFsMapping,
                });

            if (!permissions.CanChangePermission)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "You do not have sufficient permission for this action."
                });
            }

            // Review-only state is held in the target's mapping as Viewer. After it is set, the
            // target is notified of the new access level.
            targetSharedFsMapping.Viewer = isReviewOnly;
            _PushNotificationsService.UpdateAccessLevel(new UpdateAccessLevelArgs(targetUser, filesystem));

            // The returned row mirrors the updated member so the client can redraw it. Level is
            // the numeric user type in this sub-instance.
            var col = new WorkspaceUserRowJs
            {
                Email      = targetSharedFsMapping.User.DisplayEmail,
                CreatedOn  = targetSharedFsMapping.User.CreatedOn,
                Level      = (int)targetSharedFsMapping.User.GetType(subInstanceId),
                ReviewOnly = targetSharedFsMapping.Viewer,
            };

            var responseObject = new ResponseObject<WorkspaceUserRowJs>
            {
                success = true,
                data = col
            };

            return Json(responseObject);
        }

        [HttpGet]
        [IsJson]
        [OrganizationLoad]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> GetSuggestedWorkspaces(User currentUser, string organizationId, SubInstance organization)
        {
            if (organization is null)
            {
                return Json(ResponseObject.FailWithMessage("Organization is invalid"));
            }

            // Every workspace with at least five feed events in the last seven days is returned.
            // When fewer than three qualify, less active ones fill the list up to three.
            int maxResultsCount = 3;
            int minActivityThreshold = 5;
            TimeSpan timespan = TimeSpan.FromDays(7);
            var session = _DbSessionManager.Current();

            // Only non-archived filesystems the caller can join in this organization are
            // candidates.
            var allFilesystemsToJoin = Filesystem.GetFilesystemsToJoin(currentUser, session, new GetFilesystemOptions(organizationId: organization.Id))
                                                 .Where(x => !x.IsArchived)
                                                 .ToList();
            var allFilesystemsIds = allFilesystemsToJoin.Select(x => x.Id).ToList();

            var startDate = DateTime.UtcNow - timespan;
            var latestEvents = await _FeedService.GetEventsForFilesystem(allFilesystemsToJoin, greaterThanDate: startDate);
            // Events are counted per filesystem. A filesystem with no recent events has no entry
            // and counts as 0 below.
            var fsActivitiesDict = latestEvents
                .GroupBy(g => g.FilesystemId)
                .ToDictionary(g => g.Key, g => g.Count());

            var preCalculation = await _FilesystemService.GetFilesystemsPreCalculatedState(allFilesystemsToJoin, session);
            var fsMembersDict = new Dictionary<Guid, int>();
            // Member count is the number of distinct user IDs among invited and shared users, plus
            // the owner. Example: invited A and B, shared B, owner O gives 3. If no pre-calculated
            // state comes back, every member count is 0.
            if (preCalculation != null)
            {
                foreach (var fs in allFilesystemsToJoin)
                {
                    var invited = preCalculation.Invited[fs.Id];
                    var shared = preCalculation.Shared[fs.Id];

                    var fsUsers = invited.Union(shared).Select(x => x.User.Id).ToList();
                    fsUsers.Add(fs.User.Id); // Add owner as well.

                    fsMembersDict.Add(fs.Id, fsUsers.Distinct().Count());
                }
            }

            var sortable = allFilesystemsToJoin.Select(fs => new
            {
                Filesystem  = fs,
                ActivityCount = fsActivitiesDict.TryGetValue(fs.Id, out var eventsCount) ? eventsCount : 0,
                MembersCount  = fsMembersDict.TryGetValue(fs.Id, out var membersCount) ? membersCount : 0
            });

            // Active workspaces sort by activity, with ties broken by member count. Example:
            // activities 9, 6, 2 and 0 keep the first two, and the one free slot goes to whichever
            // of the last two has more members.
            var result = sortable
                         .Where(f => f.ActivityCount >= minActivityThreshold)
                         .OrderByDescending(f => f.ActivityCount)
                         .ThenByDescending(f => f.MembersCount)
                         .ToList();

            var deltaCount = maxResultsCount - result.Count;
            if (deltaCount > 0)
            {
                // Filler candidates are the less active workspaces, ranked only by member count
                // and capped at the free slots.
                var sortedFiltered = sortable
                                     .Where(f => f.ActivityCount < minActivityThreshold)
                                     .OrderByDescending(f => f.MembersCount)
                                     .Take(deltaCount)
                                     .ToList();
                result.AddRange(sortedFiltered);
            }

            var filesystemsList = result.Select(x => x.Filesystem).ToList();

            // Root shortcuts are fetched for all chosen filesystems in one call. A filesystem
            // without one is still listed, just without shortcut or icon data.
            var shortcutKeys = ShortcutKey.GetFilesystemRootShortcut(filesystemsList, session);

            var data = new List<FilesystemJs>();
            foreach (var fs in filesystemsList)
            {
                var fsJs = FilesystemJsUtil.FromFilesystem(fs);
                if (shortcutKeys.TryGetValue(fs, out var shortcutKey))
                {
                    fsJs.Shortcut = shortcutKey.Shortcut;
                    fsJs.IconData = shortcutKey.GetTypedIconData();
                }

                data.Add(fsJs);
            }

            var response = new ResponseObject<List<FilesystemJs>>()
            {
                success = true,
                data = data
            };

            return Json(response);
        }

        /// <summary>
        /// True only for prototype content: the node must point at a shortcut that is not an
        /// online type.
        /// </summary>
        private static bool NodeIsValidContent(FilesystemNode entry)
        {
            // Null is checked first, so the shortcut type is read only when a shortcut exists.
            return entry.TargetShortcut != null
                   && !ShortcutFunctions.Online(entry.TargetShortcut.Type);
        }
    }
}
