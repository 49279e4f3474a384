/*
 * Serves JSON endpoints for a user's workspaces (filesystems): the workspace tree and listings,
 * organization listings, search data, notification state and invitations, a filesystem's root
 * listing, a single workspace, and the document attached to a filesystem's root folder. Most
 * handlers fill a LoadWorkspacesOptions, pass it to _FilesystemService, and wrap the result in a
 * ResponseObject returned as Json. The user, filesystem, organization and shared-mapping objects
 * arrive as action parameters, and several handlers return a failure response when they are null.
 * Reads use the current database session; only GetFilesystemFile switches to the write session,
 * and only when it has to create a shortcut.
 */
using ValdeRo.Config;
using ValdeRo.Utility;
using ValdeRo.Shared.Models;
using ValdeRo.Model.NH;
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Controllers
{
    public partial class FilesystemController : BaseController
    {
        [HttpPost]
        [IsJson]
        [AllowReadOnlyMode]
        [IgnoreCorsGate]
        public async Task<ActionResult> QuaratiaGetUserTree(IFormCollection form, bool forAxversion = false)
        {
            // The predicate is true for entries whose TargetShortcut.Repository is null when
            // forAxversion is false, and for entries with a non-null Repository when it is true.
            // For example, false ^ (null == null) gives true, while true ^ true gives false.
            var ret = await QuaratiaGetUserTreeHelper(form, entry => forAxversion ^ (entry.TargetShortcut.Repository == null));
            return ret;
        }

        [IsJson]
        [AllowReadOnlyMode]
        [Authentication.Authentication(Authentication.AuthenticationRole.User)]
        [HttpGet]
        public async Task<ActionResult> GetUserSearchData2(ValdeRo.Model.NH.User currentUser)
        {
            var session = _DbSessionManager.Current();

            // The search data covers more filesystems than the plain listing: archived ones, ones
            // the user can join, ones where the user is admin, and shared-asset ones are all
            // included. Full filesystem JS calculation is skipped.
            var options = new LoadWorkspacesOptions
            {
                IncludeArchivedFilesystems = true,
                SkipCalculateFullFilesystemJs = true,
                IncludeFilesystemsProperties = true,
                IncludeFilesystemsWhereUserAdmin = true,
                IncludeFilesystemsToJoin = true,
                IncludeSharedAssetFilesystems = true,
                IncludeIcons = true
            };

            var (workspaces, userFilesystemsState) = await _FilesystemService.GetUserWorkspaces(currentUser, options);
            var shortcuts = new List<SearchShortcutJs>();

            // ToDictionary throws if two workspaces share a FilesystemId. Below, the dictionary
            // supplies each node's display name, organization and viewer flag by filesystem id.
            var fsDict = workspaces.ToDictionary(fs => fs.FilesystemId);
            // Builds one hierarchy per filesystem id, read through the session above. Each entry
            // exposes Folders, Files and GetPath, and every folder and file row below comes from
            // these.
            var hierarchyDict = FilesystemNodeHierarchy.Build(fsDict.Keys, session);

            var folderNodes = hierarchyDict.Values.SelectMany(v => v.Folders);
            var shortcutKeys = hierarchyDict.Values.SelectMany(v => v.Files);

            // compute shortcuts
            foreach (var shortcutKey in shortcutKeys)
            {
                // Each shortcut is built inside its own try, so a bad entry is logged and skipped
                // rather than failing the whole response. This also covers a missing key in fsDict
                // or hierarchyDict.
                try
                {
                    var fs = shortcutKey.Filesystem;
                    var fsJs = fsDict[fs.Id];
                    var target = shortcutKey.TargetShortcut;
                    // The viewer flag of the owning workspace is passed as the readOnly argument,
                    // so shortcuts in viewer workspaces are built read-only.
                    var shortcutJs = GetObjectForShortcut(HttpContext, shortcutKey, target, fsJs.ViewerFs);

                    var fsName = fsJs.DisplayName;
                    var orgName = fsJs.OrganizationName;
                    var path = hierarchyDict[shortcutKey.Filesystem.Id].GetPath(shortcutKey);
                    // The organization prefix is added only when OrganizationName is non-empty.
                    // With organization "Sales", name "Docs" and path "/Plans", the result is
                    // "Sales/Docs/Plans". Without an organization it is "Docs/Plans".
                    var displayPath = string.IsNullOrEmpty(orgName) ?
                        $"{fsName}{path}" :
                        $"{orgName}/{fsName}{path}";

                    shortcuts.Add(new SearchShortcutJs
                    {
                        IsArchived = fs.IsArchived,
                        Path = displayPath,
                        Shortcut = shortcutJs
                    });
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to build SearchShortcutJs for file {shortcutKey.Id}", e);
                }
            }


            var folders = new List<SearchFolderRowJs>();

            // compute folders
            foreach (var folderNode in folderNodes)
            {
                try
                {
                    // Root folders are skipped because the workspace itself is already returned in
                    // the Filesystems list.
                    if (folderNode.IsRoot)
                    {
                        continue;
                    }

                    // Builds a folder row from the hierarchy node alone. ModifiedOn falls back to
                    // CreatedOn when unset, and NotificationState is left at its default.
                    var folderRowJs = new FolderRowJs
                    {
                        FolderId = folderNode.Id,
                        FolderName = folderNode.Name,
                        CreatedOn = folderNode.CreatedOn,
                        ModifiedOn = new FolderModifiedOnJs
                        {
                            Value = folderNode.ModifiedOn ?? folderNode.CreatedOn,
                        },
                        NotificationState = new FolderNotificationStateJs(),
                        HasChildren = folderNode.Children.Count > 0,
                        SubInstanceId = folderNode.Filesystem.SubInstanceId,
                        FilesystemId = folderNode.Filesystem.Id
                    };

                    // get fsjs by fs id
                    var fsJs = fsDict[folderNode.Filesystem.Id];

                    // attempt to get path
                    var path = hierarchyDict[folderNode.Filesystem.Id].GetPath(folderNode);
                    // fs name
                    var fsName = fsJs.DisplayName;
                    var orgName = fsJs.OrganizationName;
                    // Uses the same display-path rule as the shortcuts: an "org/" prefix only when
                    // the workspace has a non-empty organization name.
                    var displayPath = string.IsNullOrEmpty(orgName) ?
                        $"{fsName}{path}" :
                        $"{orgName}/{fsName}{path}";

                    folders.Add(new SearchFolderRowJs
                    {
                        IsArchived = fsJs.IsArchived,
                        IsViewer = fsJs.ViewerFs,
                        Path = displayPath,
                        Folder = folderRowJs,
                        FilesystemId = folderNode.Filesystem.Id,
                        SubInstanceId = folderNode.Filesystem.SubInstanceId,
                    });
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to build SearchShortcutJs for folder {folderNode.Id}", e);
                }
            }

            // The Path of a workspace in search results is just its organization name, which may
            // be null or empty.
            var searchFilesystems = workspaces.Select(filesystemJs => new SearchFilesystemJs
            {
                Filesystem = filesystemJs,
                Path = filesystemJs.OrganizationName
            }).ToList();

            var r = new ResponseObject<FilesystemSearchDataJs>
            {
                success = true,
                data = new FilesystemSearchDataJs
                {
                    Filesystems = searchFilesystems,
                    Shortcuts = shortcuts,
                    Folders = folders
                }
            };
            return Json(r);
        }

        [HttpGet]
        [IsJson]
        [Authentication.Authentication(Authentication.AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserWorkspaces(ValdeRo.Model.NH.User currentUser, bool skipEntryCount = false)
        {
            // skipEntryCount turns off entry counting. Archived, joinable and shared-asset
            // filesystems are left out of this listing.
            var options = new LoadWorkspacesOptions
            {
                CalculateEntryCount = !skipEntryCount,
                SkipCalculateFullFilesystemJs = true,
                IncludeFilesystemsToJoin = false,
                IncludeFilesystemsProperties = true,
                IncludeArchivedFilesystems = false,
                IncludeIcons = true,
                IncludeSharedAssetFilesystems = false
            };
            var (workspaces, userFilesystemsState) = await _FilesystemService.GetUserWorkspaces(currentUser, options);
            // The listing carries the user's filesystem state variables next to the workspace
            // list.
            var listingJs = new ListingJs(workspaces.ToList(), userFilesystemsState.GetStateVars());

            var r = new ResponseObject<ListingJs>
            {
                success = true,
                data = listingJs
            };
            return Json(r);
        }

        [HttpGet]
        [IsJson]
        [Authentication.Authentication(Authentication.AuthenticationRole.User)]
        [AllowReadOnlyMode]
        [OrganizationLoad]
        [LicenseCheck]
        public async Task<ActionResult> GetUserOrganizationWorkspaces(ValdeRo.Model.NH.User currentUser, string organizationId, SubInstance organization)
        {
            // Fails when no organization object was supplied for the request.
            if (organization == null)
            {
                return Json(ResponseObject.FailWithMessage("Organization is invalid"));
            }

            // On a sub-instance host, the requested organization must be that host's own
            // sub-instance. Otherwise the same failure message is returned.
            if (HostUrlFunctions.IsSubInstance(HttpContext))
            {
                var subInstanceGuid = HostUrlFunctions.GetSubInstanceGuid(HttpContext);
                if (subInstanceGuid != organization.Id)
                {
                    return Json(ResponseObject.FailWithMessage("Organization is invalid"));
                }
            }

            // Only users who are apart of organization are allowed
            var uts = currentUser
                .UserToSubInstances
                .FirstOrDefault(uts => uts.SubInstance.Id == organization.Id);
            // Without a membership link to this organization the user gets a permission failure,
            // even if the organization exists.
            if (uts == null)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            // Guests in the organization see neither joinable nor archived filesystems; other
            // members see both.
            var isGuest = ValdeRo.Model.NH.User.IsGuest(uts.Type);
            var options = new LoadWorkspacesOptions
            {
                IncludeFilesystemsToJoin = !isGuest,
                IncludeArchivedFilesystems = !isGuest,
                IncludeFilesystemsProperties = true,
                IncludeIcons = true
            };
            var (workspaces, _userFilesystemsState) = await _FilesystemService.GetUserOrganizationWorkspaces(currentUser, organization.Id, options);
            // Organization listings pass null state variables, unlike GetUserWorkspaces.
            var listingJs = new ListingJs(workspaces.ToList(), null);

            var r = new ResponseObject<ListingJs>
            {
                success = true,
                data = listingJs
            };
            return Json(r);
        }

        [HttpGet]
        [IsJson]
        [Authentication.Authentication(Authentication.AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserWorkspacesNotificationState(ValdeRo.Model.NH.User currentUser)
        {
            var notificationStates = await _FilesystemService.GetUserWorkspacesNotificationState(currentUser);
            var r = new ResponseObject<IReadOnlyList<FilesystemNotificationStateJs>>
            {
                success = true,
                data = notificationStates
            };
            return Json(r);
        }

        [HttpGet]
        [IsJson]
        [Authentication.Authentication(Authentication.AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetUserInvitations(ValdeRo.Model.NH.User currentUser)
        {
            var session = _DbSessionManager.Current();
            // Only invitations whose filesystem still exists are asked for.
            var invitations = await _FilesystemService.GetUserOpenInvitations(
                currentUser,
                session,
                filesystemShouldExist: true);
            return Json(new ResponseObject<IReadOnlyList<InvitationJs>>
            {
                success = true,
                data = invitations
            });
        }

        [HttpGet]
        [IsJson]
        [Authentication.Authentication(Authentication.AuthenticationRole.User)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetWorkspaceInvitation(ValdeRo.Model.NH.User currentUser, string fsId)
        {
            var session = _DbSessionManager.Current();
            var invitations = await _FilesystemService.GetUserOpenInvitations(
                currentUser,
                session,
                filesystemShouldExist: true);

            // Matches the invitation by comparing the filesystem id's string form with fsId,
            // ignoring case, so upper- or lower-case GUID text both match. When nothing matches,
            // success is false and data is null.
            var invitation = invitations.FirstOrDefault(inv =>
                string.Equals(inv.FilesystemId.ToString(), fsId, StringComparison.OrdinalIgnoreCase));

            return Json(new ResponseObject<InvitationJs>
            {
                success = invitation != null,
                data = invitation
            });
        }

        [HttpGet]
        [IsJson]
        [FilesystemLoad]
        [Authentication.Authentication(Authentication.AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetFilesystemRootFolderContents(
            ValdeRo.Model.NH.User currentUser,
            string filesystemId,
            Filesystem filesystem,
            SharedFilesystemMapping currSharedFsMapping,
            bool isMobileApp = false,
            WorkspaceViewFilter workspaceViewFilter = WorkspaceViewFilter.All,
            Guid[] assigneeFilter = null)
        {

            // A missing or soft-deleted filesystem returns a failure with a redirect to the root
            // URL instead of a listing.
            if (
                filesystem == null ||
                filesystem.DeletedOn != null
            )
            {
                return Json(new ResponseObject
                {
                    success = false,
                    redirecturl = "/"
                });
            }
            var session = _DbSessionManager.Current();
            var rootFolder = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

            var isOwner = filesystem.IsOwner(currentUser);
            // Owners need no mapping. For anyone else, when the caller did not supply a mapping it
            // is looked up by user and filesystem, because the listing and the join check below
            // both take it.
            if (!isOwner && currSharedFsMapping == null)
            {
                currSharedFsMapping = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
            }

            var listingJs = await GetObjectForFolderListing(currentUser, rootFolder, currSharedFsMapping, isMobileApp, workspaceViewFilter, assigneeFilter);
            // Exposes the root folder id to the client through the listing's extra variables.
            listingJs.AdditionalVars.Add("fsRootFolderId", rootFolder.Id.ToString());

            bool viewerFs;
            // The user counts as a viewer if they are a shared-asset member, or if the listing set
            // "isFsViewer" to text that bool.TryParse reads as true ("true" or "True"). A missing
            // key or unparseable text counts as false.
            viewerFs = filesystem.IsSharedAssetMember(currentUser) ||
                      (listingJs.AdditionalVars.ContainsKey("isFsViewer") && bool.TryParse(listingJs.AdditionalVars["isFsViewer"], out bool boolValue) && boolValue);

            var filesystemInfo = FilesystemJsUtil.FromFilesystem(filesystem);
            filesystemInfo.IsOwner = isOwner;
            filesystemInfo.ViewerFs = viewerFs;
            filesystemInfo.CreatedOn = filesystem.CreatedOn;
            filesystemInfo.IsFilesystemToJoin = filesystem.IsFilesystemToJoin(currentUser, currSharedFsMapping);

            // Only non-default filesystems get an organization name. The sub-instance looked up by
            // SubInstanceId is dereferenced directly.
            if (!filesystem.IsDefault())
            {
                filesystemInfo.OrganizationName = SubInstance
                    .GetSubInstanceByGuid(filesystem.SubInstanceId, session)
                    .DisplayName;
            }

            // The user's own per-filesystem properties are read and applied to the info object
            // after its other fields are set.
            var userFsProperties = UserFilesystemProperty.GetUserFilesystemProperties(currentUser.Id, filesystem.Id, session);
            filesystemInfo.LoadFromUserProperties(userFsProperties);

            var rootListing = new FilesystemRootListingJs
            {
                FilesystemInfo = filesystemInfo,
                Listing = listingJs
            };

            var r = new ResponseObject<FilesystemRootListingJs>
            {
                success = true,
                data = rootListing
            };
            return Json(r);
        }


        [HttpGet]
        [IsJson]
        [FilesystemLoad]
        [Authentication.Authentication(Authentication.AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        [LicenseCheck]
        public async Task<ActionResult> GetWorkspace(ValdeRo.Model.NH.User currentUser, string filesystemId, Filesystem filesystem)
        {
            if (filesystem == null || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.Fail);
            }

            // The default filesystem is never returned by this endpoint, even when it exists.
            if (filesystem.IsDefault())
            {
                return Json(ResponseObject.Fail);
            }

            var filesystemJs = await _FilesystemService.GetFilesystemJsForFilesystem(currentUser, filesystem);
            var r = new ResponseObject<FilesystemJs>
            {
                success = true,
                data = filesystemJs,
            };
            return Json(r);
        }

        [HttpGet]
        [IsJson]
        [FilesystemLoad]
        [Authentication.Authentication(Authentication.AuthenticationRole.FilesystemViewer)]
        [AllowReadOnlyMode]
        public async Task<ActionResult> GetFilesystemFile(ValdeRo.Model.NH.User currentUser, string filesystemId, Filesystem filesystem)
        {
            if (filesystem == null || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.Fail);
            }

            var session = _DbSessionManager.Current();
            // The document for a filesystem hangs off its root folder's TargetShortcut. A
            // filesystem without a root folder fails.
            var rootFolder = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
            if (rootFolder == null)
            {
                return Json(ResponseObject.Fail);
            }

            var shortcutKey = rootFolder.TargetShortcut;
            // When the root already has a shortcut it is returned at once, without touching the
            // write session.
            if (shortcutKey != null)
            {
                return Json(new ResponseObject<ShortcutJs>
                {
                    success = true,
                    data = GetObjectForShortcut(HttpContext, rootFolder, shortcutKey, readOnly: false)
                });
            }

            // NOTE: API is read-only - skip shortcut creation.
            // The MCP client should have a fallback to pick any markdown file.
            if (AxConfig.Current.ReadOnlyMode)
            {
                return Json(ResponseObject.Fail);
            }

            var writeSession = _DbSessionManager.CurrentWrite();
            // The root is reloaded through the write session so the shortcut check and the
            // creation below use that session's view of the data.
            var writeFsRoot = FilesystemNode.GetRootFolderForFilesystem(filesystem, writeSession);
            if (writeFsRoot == null)
            {
                return Json(ResponseObject.Fail);
            }

            // Check again in case a shortcut was created between sessions
            shortcutKey = writeFsRoot.TargetShortcut;
            if (shortcutKey == null)
            {
                // Creates a Document-type shortcut on the root folder for the current user, then
                // returns it the same way as an existing one.
                var opts = new CreateShortcutKeyOptions(currentUser, writeFsRoot, ValdeRo.Model.NH.FileType.Document);
                var csk = await _ShortcutKeyService.Create(opts);
                shortcutKey = csk.ShortcutKey;
            }

            return Json(new ResponseObject<ShortcutJs>
            {
                success = true,
                data = GetObjectForShortcut(HttpContext, writeFsRoot, shortcutKey, readOnly: false)
            });
        }

    }
}
