/*
 * Serves the JSON endpoints for folders and workspaces (filesystems): creating and renaming
 * folders, creating, renaming and sharing workspaces, joining one, and changing its default
 * mapping type. It also builds the client rows for files and folder listings. Actions get the raw
 * ids together with already resolved entities (fsNode, filesystem, organization) and must handle
 * those being null. Each action validates, changes entities through the current database session
 * or a service, then awaits the index, push and feed services. Failures come back as a
 * ResponseObject with success false, not as HTTP error codes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Net;
using zalledor.Services.Interfaces;

namespace zalledor.Controllers
{
    public partial class FilesystemController : BaseController
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly ProxyAuthentication _ProxyAuthentication;
        private readonly FilesystemService _FilesystemService;
        private readonly IPushNotificationsService _PushNotificationsService;
        private readonly OrganizationService _OrganizationService;
        private readonly FeedService _FeedService;
        private readonly Quaratia.Cloud.Mailer.Templates.IEmailService _EmailService;
        private readonly IIndexService _IndexService;
        private readonly Current _Current;
        private readonly ShortcutKeyService _ShortcutKeyService;
        private readonly ShortcutKeyIconService _ShortcutKeyIconService;
        private readonly AnalyticsService _AnalyticsService;
        private readonly IAuthorizationService _AuthorizationService;
        private readonly QuaratiaRpAuthentication _QuaratiaRpAuthentication;

        /// <summary>
        /// Stores each of the fourteen injected services. Actions read the database session through
        /// _DbSessionManager.Current() when they need it, instead of keeping one.
        /// </summary>
        public FilesystemController(
            DbSessionManager dbSessionManager,
            ProxyAuthentication proxyAuthentication,
            FilesystemService filesystemService,
            IPushNotificationsService pushNotificationsService,
            FeedService feedService,
            Quaratia.Cloud.Mailer.Templates.IEmailService emailService,
            OrganizationService organizationService,
            IIndexService indexService,
            Current current,
            ShortcutKeyService shortcutKeyService,
            ShortcutKeyIconService shortcutKeyIconService,
            AnalyticsService analyticsService,
            IAuthorizationService authorizationService,
            QuaratiaRpAuthentication quaratiaRpAuthentication)
        {
            _DbSessionManager = dbSessionManager;
            _ProxyAuthentication = proxyAuthentication;
            _FilesystemService = filesystemService;
            _PushNotificationsService = pushNotificationsService;
            _FeedService = feedService;
            _EmailService = emailService;
            _OrganizationService = organizationService;
            _IndexService = indexService;
            _Current = current;
            _ShortcutKeyService = shortcutKeyService;
            _ShortcutKeyIconService = shortcutKeyIconService;
            _AnalyticsService = analyticsService;
            _AuthorizationService = authorizationService;
            _QuaratiaRpAuthentication = quaratiaRpAuthentication;
        }

        /// <summary>
        /// Creates a subfolder under fsNode, or under the workspace root when only a workspace was
        /// resolved. An empty name is replaced by a generated one, and the response row has the
        /// same shape as the folder rows built in GetObjectForFolderListing.
        /// </summary>
        [HttpPost]
        [IsJson]
        [NodeLoad]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> CreateFolder(User currentUser, string folderId, FilesystemNode fsNode, string filesystemId, Filesystem filesystem, InsertLocation insertLocation, string insertAfter, Microsoft.AspNetCore.Http.IFormCollection form)
        {
            // Resolving the root folder lets a request that names only a workspace create a
            // top-level folder. When a node is given, the workspace is ignored.
            if (filesystem != null && fsNode == null)
            {
                fsNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, _DbSessionManager.Current());
            }

            if (fsNode == null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Parent folder is invalid."
                });
            }

            if (fsNode.DeletedOn != null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Parent folder has been deleted."
                });
            }

            // A missing "Name" field gives empty StringValues, whose ToString is an empty string.
            // That name then takes the generated-name path below instead of failing here.
            string name = form["Name"].ToString().Trim();

            // The limit is applied after trimming, so 249 visible characters are rejected while
            // 248 with surrounding spaces pass. Workspace names allow 255.
            if (name.Length > 248)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "Please enter a shorter name."
                });
            }

            // IndexOfAny finds the first character from the set, and the message quotes exactly
            // that character. The length and character checks run before the empty-name fallback,
            // so a generated name is not checked by either.
            if (name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS) != -1)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "The name contains an invalid character: '" + name[name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS)] + "'"
                });
            }

            var session = _DbSessionManager.Current();
            // Only an empty name after trimming asks the node model for the next free default
            // folder name. If even that comes back empty, the user is asked for a name.
            if (string.IsNullOrEmpty(name))
            {
                name = FilesystemNode.GetNextNewFolderName(fsNode, session);
                if (string.IsNullOrEmpty(name))
                {
                    return Json(new ResponseObject
                    {
                        success = false,
                        message = "Please enter a name."
                    });
                }
            }

            // insertLocation and insertAfter pass straight through to place the folder among its
            // siblings. A null result is always reported as a duplicate name.
            var newFolder = FilesystemNode.CreateFolderNode(fsNode, name, session, insertLocation, insertAfter);
            if (newFolder == null)
            {
                return Json(new ResponseObject
                {
                    success = false,
                    message = "A folder with this name already exists."
                });
            }

            // ModifiedOn falls back to CreatedOn for a folder that was never modified. HasChildren
            // is left at its default because a new folder is empty.
            var folderRow = new FolderRowJs
            {
                FolderId = newFolder.Id,
                FolderName = name,
                CreatedOn = newFolder.CreatedOn,
                ModifiedOn = new FolderModifiedOnJs
                {
                    Value = newFolder.ModifiedOn ?? newFolder.CreatedOn
                },
                NotificationState = new FolderNotificationStateJs(), // default, no notification shown,
                SubInstanceId = fsNode.Filesystem.SubInstanceId,
                FilesystemId = fsNode.Filesystem.Id
            };

            // The push event carries the new folder, its parent and its grandparent. Push and
            // indexing are both awaited before the row is returned, so an exception in either
            // means no success response reaches the client.
            await _PushNotificationsService.CreateFolder(new CreateFolderArgs(currentUser, newFolder, newFolder.Parent, newFolder.Parent.Parent));

            await _IndexService.IndexNewNode(newFolder, currentUser);
            return Json(new ResponseObject<FolderRowJs>
            {
                success = true,
                data = folderRow
            });
        }

        /// <summary>
        /// Renames a folder after checking that it exists, is not deleted and has a non-empty,
        /// valid trimmed name. The index and push services are then updated.
        /// </summary>
        [HttpPost]
        [IsJson]
        [NodeLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> RenameFolder(User currentUser, string folderId, FilesystemNode fsNode, string name)
        {
            var session = _DbSessionManager.Current();

            if (fsNode == null)
            {
                return Json(ResponseObject.FailWithMessage("Folder is invalid."));
            }

            if (fsNode.DeletedOn.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("The folder is already deleted."));
            }

            // An empty field binds as null, which the check below reports.
            name = name?.Trim();

            if (string.IsNullOrEmpty(name))
            {
                return Json(ResponseObject.FailWithMessage("Please enter a name."));
            }

            // The comparison is ordinal, so changing only the case (for example "docs" to "Docs")
            // counts as a rename. Because this runs before the character check, resubmitting an
            // unchanged name always succeeds.
            if (string.Equals(fsNode.Name, name, StringComparison.Ordinal))
            {
                // No change. Act like everything was successful.
                return Json(ResponseObject.Success);
            }

            if (name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS) != -1)
            {
                return Json(ResponseObject.FailWithMessage("The name contains an invalid character: '" + name[name.IndexOfAny(PrototypeUtil.INVALID_CHARACTERS)] + "'"));
            }

            // The rename goes through the node with the session. The node is then re-indexed
            // through the same call used for moved nodes.
            fsNode.Rename(name, session);

            await _IndexService.IndexMovedNode(fsNode);
            await _PushNotificationsService.RenameFolder(new RenameFolderArgs(currentUser, fsNode));

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Returns a suggested name for a new workspace of the current user in
        /// Vars["workspaceName"]. Nothing is created.
        /// </summary>
        [HttpGet]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        public ActionResult GetNextWorkspaceName(User currentUser)
        {
            var workspaceName = _FilesystemService.GetNextFilesystemName(currentUser);
            VarsJs data = new VarsJs();
            data.Vars.Add("workspaceName", workspaceName);
            return Json(new ResponseObject<VarsJs>
            {
                success = true,
                data = data
            });
        }

        /// <summary>
        /// The variant of workspace creation whose response goes out as an RpResponseObject. When
        /// no organization was resolved, one is chosen or created for the user.
        /// </summary>
        [HttpPost]
        [IsJson]
        [IsAxversion]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [IgnoreCorsGate]
        [OrganizationLoad]
        [LicenseAudit(false)]
        [LicenseCheck]
        public async Task<ActionResult> CreateFilesystemFromRp(string token, User currentUser, string name, string organizationId, SubInstance organization)
        {
            if(organization == null)
            {
                // Of the user's memberships in an organization marked IsSubInstance, or where the
                // user is Admin, the oldest by CreatedOn wins. With no match, MinBy yields null
                // and ?. carries it on.
                var defaultOrg = currentUser.UserToSubInstances
                    .Where(x => x.SubInstance.IsSubInstance || x.Type == ValdeRo.Model.NH.User.UserType.Admin)
                    .MinBy(x => x.CreatedOn)
                    ?.SubInstance;

                // Without any qualifying membership, a default organization is created for the
                // user in the current session.
                organization = defaultOrg ?? SubInstance.CreateDefaultOrganization(currentUser, _DbSessionManager.Current());
            }

            // Only name and organization id are set, so UserViewOnly and the icon keep their
            // defaults on this path.
            var request = new CreateFilesystemRequest
            {
                Name = name,
                OrganizationId = organization.Id.ToString()
            };

            return await CreateFilesystemInternal(currentUser, request, true);
        }

        /// <summary>
        /// Creates a workspace in the resolved organization, or in a fresh default organization
        /// when OrganizationId is "new". Guests of the organization are refused.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [OrganizationLoad]
        [LicenseCheck]
        public async Task<ActionResult> CreateFilesystem(User currentUser, CreateFilesystemRequest request, string organizationId, SubInstance organization)
        {
            // The "new" marker creates the organization and rewrites request.OrganizationId to its
            // id. CreateFilesystemInternal can then parse it as a Guid like any other id.
            if (!string.IsNullOrEmpty(request.OrganizationId) && request.OrganizationId.Equals("new"))
            {
                var session = _DbSessionManager.Current();
                organization = SubInstance.CreateDefaultOrganization(currentUser, session);
                request.OrganizationId = organization.Id.ToString();
            }

            if (organization == null)
            {
                return Json(ResponseObject.FailWithMessage("Organization is invalid."));
            }

            // The user's type is read per organization, so the same user may be a guest in one
            // organization and an author in another.
            var userType = currentUser.GetType(organization.Id);

            if (userType == ValdeRo.Model.NH.User.UserType.Guest)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            // The icon file is validated before anything is created, so a rejected file leaves no
            // workspace behind.
            if (request?.IconFile != null)
            {
                if (!IconController.IsValidIconFile(request.IconFile, out var errmsg))
                {
                    return Json(ResponseObject.FailWithMessage(errmsg));
                }
            }

            return await CreateFilesystemInternal(currentUser, request, false);
        }

        /// <summary>
        /// Shared creation path. It validates the name, creates the workspace and its root folder,
        /// adds a shortcut key for the root, applies the optional icon, builds the workspace info,
        /// and records a feed entry. The steps run in that order, and any failure after creation
        /// returns with the workspace already in place.
        /// </summary>
        private async Task<ActionResult> CreateFilesystemInternal(User currentUser, CreateFilesystemRequest request, bool fromRp)
        {
            var session = _DbSessionManager.Current();

            // A null name stays null after ?.Trim() and is reported by the empty check. Names of
            // only spaces become empty and are reported the same way.
            request.Name = request.Name?.Trim();
            if (string.IsNullOrEmpty(request.Name))
            {
                return Json(ResponseObject.FailWithMessage("Please enter a name."));
            }

            // Example: a 256-character name after trimming is rejected. Exactly 255 characters are
            // accepted.
            if (request.Name.Length > 255)
            {
                return Json(ResponseObject.FailWithMessage("Name is too long. Maximum name length is 255 characters."));
            }

            // On a sub-instance host a new workspace starts with mapping type None. Elsewhere it
            // starts with Organization, which matches ChangeFilesystemDefaultMappingType refusing
            // None outside a sub-instance host.
            var defaultMappingType = HostUrlFunctions.IsSubInstance(HttpContext) ? FilesystemDefaultMappingType.None: FilesystemDefaultMappingType.Organization;

            // Guid.Parse throws a FormatException when OrganizationId is not a Guid. Both callers
            // set it from an organization's Id.
            var result = await _FilesystemService.CreateFilesystem(
                currentUser, 
                request.Name, 
                Guid.Parse(request.OrganizationId), 
                new CreateFilesystemOptions(request.UserViewOnly, defaultMappingType));

            // The root folder needs a shortcut key of type Filesystem. The icon change and
            // GetObjectForFilesystem below both work on that key.
            var createShortcutKeyResult = await _ShortcutKeyService.Create(new CreateShortcutKeyOptions(currentUser, result.FilesystemFolder, FileType.Filesystem));

            if (!createShortcutKeyResult.Success)
            {
                return Json(ResponseObject.FailWithMessage(createShortcutKeyResult.ErrorMessage));
            }

            var shortcutKey = createShortcutKeyResult.ShortcutKey;

            // The icon is only applied when icon settings were sent. IconFile is optional: without
            // it ContentType is null and no stream is passed.
            if (request?.Icon != null)
            {
                var iconData = new IconData
                {
                    Type = request.Icon.IconType,
                    IconId = request.Icon.IconId,
                    IconColor = request.Icon.IconColor,
                    BgColor = request.Icon.BgColor,
                    Native = request.Icon.Native,
                    ContentType = request.IconFile?.ContentType
                };
                var changeIconResult = await _ShortcutKeyIconService.ChangeIcon(shortcutKey, iconData, request.IconFile?.OpenReadStream());

                if (!changeIconResult.Success)
                {
                    return Json(ResponseObject.FailWithMessage(changeIconResult.ErrorMessage));
                }
            }

            // The precalculated state feeds GetObjectForFilesystem, which builds the workspace
            // entry returned together with the root folder id.
            var filesystemPreCalculatedState = await _FilesystemService.GetFilesystemPreCalculatedState(result.Filesystem, session, true);
            var filesystemInfo = FilesystemService.GetObjectForFilesystem(currentUser, result.Filesystem, filesystemPreCalculatedState, shortcutKey);

            var response = new FilesystemFolderInfo
            {
                RootFolderId = result.FilesystemFolder.Id,
                FilesystemInfo = filesystemInfo
            };

            // The feed entry is written only after the shortcut key and icon steps succeeded. An
            // earlier failure returns without it.
            await _FeedService.Workspace(session, WorkspaceItem.WorkspaceAction.Created, result.Filesystem, currentUser);

            ResponseObject responseObject;

            // Both response types are held in a ResponseObject variable. RP callers read the
            // result from Payload, other callers from data.
            if (fromRp)
            {
                responseObject = new RpResponseObject
                {
                    success = true,
                    Payload = response
                };
            }
            else
            {
                responseObject = new ResponseObject<FilesystemFolderInfo>
                {
                    success = true,
                    data = response
                };
            }

            return Json(responseObject);
        }

        /// <summary>
        /// Renames a workspace and keeps its root folder and the root's shortcut key under the same
        /// name. Missing, default and deleted workspaces all get the same "invalid" message.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [LicenseCheck]
        public async Task<ActionResult> RenameFilesystem(User currentUser, string filesystemId, Filesystem filesystem, string name)
        {
            if(filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn != null)
            {
                return Json(ResponseObject.FailWithMessage("Filesystem is invalid."));
            }

            // An empty field binds as null, which the check below reports.
            name = name?.Trim();

            if (string.IsNullOrEmpty(name))
            {
                return Json(ResponseObject.FailWithMessage("Please enter a name."));
            }

            // Uses the same 255-character limit as creation, counted after trimming.
            if(name.Length > 255)
            {
                return Json(ResponseObject.FailWithMessage("Name is too long. Maximum name length is 255 characters."));
            }

            var oldName = filesystem.Name;

            // Ordinal comparison again: an identical name succeeds without touching the feed, push
            // or index, while a case-only change goes through.
            if (string.Equals(oldName, name, StringComparison.Ordinal))
            {
                // Same name.
                return Json(ResponseObject.Success);
            }

            // The new name is assigned to the workspace, its root folder node and that node's
            // target shortcut directly. No explicit save is made here.
            filesystem.Name = name;

            var session = _DbSessionManager.Current();

            var rootFolderNode = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

            if(rootFolderNode != null)
            {
                rootFolderNode.Name = name;

                var target = rootFolderNode.TargetShortcut;
                if(target != null)
                {
                    target.Name = name;
                }
            }

            await _FeedService.WorkspaceRenamed(session, filesystem, currentUser, oldName, name);
            await _PushNotificationsService.WorkspaceChanged(new WorkspaceChangedArgs(filesystem));

            // The root folder is looked up again for indexing after the feed and push calls, and
            // re-indexed with the call used for moved nodes.
            var node = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);

            await _IndexService.IndexMovedNode(node);

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// Shared body of ShareFilesystem and InviteUsersToFilesystem. It parses the email list and
        /// flags into ShareFilesystemOptions and returns the emails of the invited guests.
        /// </summary>
        [NonAction]
        private async Task<ActionResult> ShareFilesystemImpl(User currentUser, Filesystem filesystem, 
                                                            string userEmails, string viewerOnly,
                                                            string inviteMessage, 
                                                            bool ignorePending, bool ignoreAccepted,
                                                            bool assignSeats = false)
        {
            if (string.IsNullOrEmpty(userEmails))
            {
                return Json(ResponseObject.FailWithMessage("Please enter an email address."));
            }

            if (!string.IsNullOrEmpty(inviteMessage))
            {
                // The invite message arrives URL-encoded. For example, "Hi%20team+now" decodes to
                // "Hi team now".
                inviteMessage = WebUtility.UrlDecode(inviteMessage);
            }

            // The flag is a case-sensitive substring test. "true" and "true,false" both set
            // viewer-only, while "True" or null do not.
            bool viewerFlag = viewerOnly != null && viewerOnly.Contains("true");

            var userEmailsList = userEmails.Split(',', ';')
                .Select(email => email.Trim()).ToList();

            // With ThrowExceptionIfEmailFailed off, email sending failures are not raised as
            // exceptions from the share call.
            var options = new ShareFilesystemOptions(viewerFlag, inviteMessage)
            {
                IgnorePending = ignorePending,
                IgnoreAccepted = ignoreAccepted,
                ThrowExceptionIfEmailFailed = false,
                AssignSeats = assignSeats
            };

            var result = await _FilesystemService.ShareFilesystem(currentUser, filesystem, userEmailsList, options);

            if (!result.Success)
                return Json(ResponseObject.FailWithMessage(result.ErrorMessage));

            // Only the guests' email addresses are returned. A null guest list becomes an empty
            // list.
            return Json(new ResponseObject<ShareFilesystemResultResponse>()
            {
                success = true,
                data = new()
                {
                    InvitedGuests = result.InvitedGuests?.Select(x => x.Email).ToList() ?? new()
                }
            } );
        }

        /// <summary>
        /// Shares a workspace with the given addresses without an invite message. The seat and
        /// pending/accepted flags pass through unchanged.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        public async Task<ActionResult> ShareFilesystem(User currentUser, string filesystemId, Filesystem filesystem,
                                                        string userEmails, string viewerOnly,
                                                        bool ignorePending, bool ignoreAccepted, bool assignSeats)
        {
            var actionResult = await ShareFilesystemImpl(currentUser, filesystem, userEmails, viewerOnly, null, ignorePending, ignoreAccepted, assignSeats);
            return actionResult;
        }

        /// <summary>
        /// Joins the current user to the workspace through the service. On success, the service's
        /// Success and ErrorMessage are copied into the response.
        /// </summary>
        [HttpPost]
        [IsJson]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.FilesystemViewer)]
        [LicenseCheck]
        public async Task<ActionResult> JoinToFilesystem(User currentUser, string filesystemId, Filesystem filesystem)
        {
            var result = await _FilesystemService.JoinToFilesystem(currentUser, filesystem);

            if (!result.Success)
            {
                return Json(ResponseObject.FailWithMessage(result.ErrorMessage));
            }

            return Json(new ResponseObject
            {
                success = result.Success,
                errorMessage = result.ErrorMessage
            });
        }

        /// <summary>
        /// Same sharing path as ShareFilesystem, but it also carries a user-written invite message.
        /// </summary>
        [HttpPost]
        [IsJson]
        [GoogleReCaptcha]
        [FilesystemLoad]
        [Authentication(AuthenticationRole.User)]
        [LicenseCheck]
        public async Task<ActionResult> InviteUsersToFilesystem(User currentUser, string filesystemId, Filesystem filesystem,
                                                        string userEmails, string viewerOnly, string inviteMessage,
                                                        bool ignorePending, bool ignoreAccepted, bool assingSeats)
        {
            var actionResult = await ShareFilesystemImpl(currentUser, filesystem, userEmails, viewerOnly, inviteMessage, ignorePending, ignoreAccepted, assingSeats);
            return actionResult;
        }

        private static readonly User.UserType[] _AdminRoles = [
            ValdeRo.Model.NH.User.UserType.SubInstanceSuperAdmin,
            ValdeRo.Model.NH.User.UserType.SubInstanceAdmin,
            ValdeRo.Model.NH.User.UserType.SubInstanceTechnicalAdmin,
        ];

        private static readonly User.UserType[] _NonAdminRoles = [
            ValdeRo.Model.NH.User.UserType.Author,
            ValdeRo.Model.NH.User.UserType.DeployToServerAuthor,
        ];

        /// <summary>
        /// Changes a workspace's default mapping type. Only the workspace owner or an admin of its
        /// organization may do this, and None is only allowed on a sub-instance host.
        /// </summary>
        [HttpPost]
        [IsJson]
        [Authentication(AuthenticationRole.User)]
        [SubInstanceAuth(SubInstanceAuthRole.Author)]
        [FilesystemLoad]
        [LicenseCheck]
        public ActionResult ChangeFilesystemDefaultMappingType(User currentUser, string filesystemId, Filesystem filesystem, FilesystemDefaultMappingType newMappingType)
        {
            // Missing, default and deleted workspaces are all reported as a permission failure
            // rather than as invalid.
            if (filesystem == null || filesystem.IsDefault() || filesystem.DeletedOn.HasValue)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            var userType = currentUser.GetType(filesystem.SubInstanceId);
            if (userType == ValdeRo.Model.NH.User.UserType.Guest)
            {
                return Json(ResponseObject.FailWithMessage("You do not have sufficient permission for this action."));
            }

            // Admin status is taken from the user's type in the workspace's organization. Example:
            // a non-admin author who does not own the workspace is refused at the next check.
            var isAdmin = ValdeRo.Model.NH.User.IsAdminType(userType);

            if (currentUser.Id != filesystem.User.Id && !isAdmin)
            { 
                return Json(ResponseObject.FailWithMessage("Only workspace owner or admin can change this."));
            }

            // Example: on a regular host, a request for None is rejected, while Organization is
            // accepted.
            if(!HostUrlFunctions.IsSubInstance(HttpContext) && newMappingType == FilesystemDefaultMappingType.None)
            {
                return Json(ResponseObject.FailWithMessage("Cannot set general access to Invite-only."));
            }

            // The value is only assigned when it differs. The method performs no explicit save,
            // and it reports success either way.
            if (filesystem.DefaultMappingType != newMappingType) {
                filesystem.DefaultMappingType = newMappingType;
            }

            return Json(ResponseObject.Success);
        }

        /// <summary>
        /// The client row of a file: the shortcut's own fields, its prototype's generation state,
        /// the workspace of the node, and the caller's viewer flag and comment state.
        /// </summary>
        public static ShortcutJs GetObjectForShortcut(Microsoft.AspNetCore.Http.HttpContext httpContext, FilesystemNode node, ShortcutKey shortcutKey,
            bool readOnly = false, ShortcutNotificationState notificationState = null)
        {
            // HasChildren uses null-conditional access, so a null node or null Children yields
            // null > 0, which is false. Enum.GetName returns null for a state value the enum does
            // not define.
            var obj = new ShortcutJs
            {
                PrototypeUrl = HostUrlFunctions.BuildPrototypeUrl(httpContext, shortcutKey),
                CustomDomain = false,
                Shortcut = shortcutKey.Shortcut,
                Name = shortcutKey.Name,
                AutoName = shortcutKey.AutoName,
                Description = shortcutKey.Description,
                CreatedOn = shortcutKey.CreatedOn,
                ModifiedOn = shortcutKey.ModifiedOn,
                DeletedOn = shortcutKey.DeletedOn,
                HasPassword = shortcutKey.AccessCodeEnabled(),
                FeedbackEnabled = shortcutKey.FeedbackEnabled,
                IsUserOnly = shortcutKey.IsUserOnly,
                ShortcutState = Enum.GetName(typeof(ShortcutKey.ShortcutState), shortcutKey.GetState()),
                InFsViewerFolder = readOnly,
                IsTeamProject = shortcutKey.Repository != null,
                IsExpoProject = shortcutKey.Type == FileType.Expo,
                ShortcutType = shortcutKey.Type,
                AllowOndemand = shortcutKey.AllowOndemand,
                NotificationState = ShortcutNotificationStateJs.LoadFromState(notificationState),
                HasChildren = node?.Children?.Count > 0,
                Status = shortcutKey.Status,
                LinkAccess = shortcutKey.LinkAccessToDisplay,
                Assignee = shortcutKey.Assignee?.Id,
                IconData = shortcutKey.GetTypedIconData(),
                SubInstanceId = shortcutKey.SubInstanceId,
            };

            // The workspace fields are only filled when the node and its workspace are known.
            // Otherwise they keep the row's defaults.
            if (node?.Filesystem != null)
            {
                obj.FilesystemId = node.Filesystem.Id;
                obj.WorkspaceName = node.Filesystem.DisplayName;
                obj.IsUserOnlyWorkspace = node.Filesystem.UserViewOnly;
            }

            // As in GetShortPrototypeInfo, the prototype is read apart because loading it can
            // throw; the row is then returned without the generation fields.
            try
            {
                var prototype = shortcutKey.TargetPrototype;
                if (prototype != null)
                {
                    obj.TargetPrototypeId = prototype.Id;
                    obj.TargetPrototypeFileName = prototype.FileName;
                    obj.TargetPrototypeCreatedOn = prototype.CreatedOn;
                    obj.TargetPrototypeGenerationTimestamp = prototype.GenerationTimestamp;
                    obj.TargetPrototypeGenerationFailedTimestamp = prototype.GenerationFailedTimestamp;
                    obj.Regenerating = prototype.IsRegenerating();
                    obj.ResourceDirVersion = prototype.RevisionDirNumber;
                    obj.GenType = (int)prototype.GenType;
                }
            }
            catch (Exception ex)
            {
                ValdeRo.Utility.Log.Warn($"Failed to load target prototype for shortcut '{shortcutKey.Shortcut}'", ex);
            }

            return obj;
        }

        /// <summary>
        /// The folders and files directly in a folder, in the folder's own order. DisplayOrder
        /// holds folder ids and file shortcuts, the keys a move sends back as InsertOrder, and
        /// AdditionalVars["isFsViewer"] tells whether the caller only views the workspace. The
        /// mobile app gets prototype files only; the view filter and the assignee filter narrow
        /// the files.
        /// </summary>
        private async Task<ListingJs> GetObjectForFolderListing(User currentUser, FilesystemNode folder, SharedFilesystemMapping currSharedFsMapping,
            bool isMobileApp, WorkspaceViewFilter workspaceViewFilter = WorkspaceViewFilter.All, Guid[] assigneeFilter = null)
        {
            var session = _DbSessionManager.Current();
            var filesystem = folder.Filesystem;
            // Only an accepted mapping counts toward viewer status. A pending or missing mapping
            // is passed as an empty array.
            var acceptedMappings = currSharedFsMapping?.Accepted == true ? new[] { currSharedFsMapping } : Array.Empty<SharedFilesystemMapping>();
            var isFsViewer = filesystem.IsViewerFs(currentUser, acceptedMappings);

            var children = FilesystemNode.GetChildNodes(folder, false, session).ToList();
            // A file is listed when its shortcut exists and is not deleted, when it passes the
            // mobile content check, and when it matches the view filter. The pattern is not {
            // Length: > 0 } is true for a null or empty assigneeFilter, so no assignee filtering
            // applies then; otherwise unassigned files are excluded.
            var files = children
                .Where(node => node.IsFile && node.TargetShortcut != null && node.TargetShortcut.DeletedOn == null)
                .Where(node => !isMobileApp || NodeIsValidContent(node))
                .Where(node => node.TargetShortcut.Matches(workspaceViewFilter))
                .Where(node => assigneeFilter is not { Length: > 0 } || (node.TargetShortcut.Assignee != null && assigneeFilter.Contains(node.TargetShortcut.Assignee.Id)))
                .ToList();
            var shortcuts = files.Select(node => node.TargetShortcut).ToList();

            // Comment state is loaded for all files at once and split per shortcut.
            var shortcutIds = shortcuts.Select(sk => sk.Id).ToList();
            var unreadCommentsStartDate = _Current.GetUnreadCommentsStartDate();
            var unreadMentions = await Mention.GetUnreadMentions(currentUser, shortcutIds, session);
            // Issues are only queried when there are shortcuts. Comments and read markers are then
            // fetched in one query each and grouped by shortcut id.
            var issues = shortcuts.Count > 0 ? Issue.GetVisibleIssues(shortcuts, session) : new List<Issue>();
            // Indexing an ILookup with an id that has no entries gives an empty sequence. A
            // shortcut without issues therefore gets empty inputs instead of an exception.
            var issuesByShortcut = issues.ToLookup(i => i.PackageInfo.ShortcutKey.Id);
            var commentsByShortcut = IssueComment.GetIssueCommentsByIssues(issues.ToList(), session).ToLookup(c => c.Issue.PackageInfo.ShortcutKey.Id);
            var readByShortcut = UserIssueRead.GetAllForShortcutsUser(shortcutIds, currentUser.Id, session).ToLookup(r => r.ShortcutId);

            var shortcutRows = new List<ShortcutJs>();
            foreach (var node in files)
            {
                var shortcutKey = node.TargetShortcut;
                // Notification state is awaited per file, one after another, from the preloaded
                // lookups. Rows keep the order of files.
                var notificationState = await shortcutKey.GetFullNotificationState(currentUser, unreadCommentsStartDate, session,
                    unreadMentions, issuesByShortcut[shortcutKey.Id], commentsByShortcut[shortcutKey.Id], readByShortcut[shortcutKey.Id]);
                shortcutRows.Add(GetObjectForShortcut(HttpContext, node, shortcutKey, isFsViewer, notificationState));
            }

            // Folders are not narrowed by the view or assignee filters, so every child folder is
            // listed.
            var folderRows = children.Where(node => node.IsFolder).Select(node => new FolderRowJs
            {
                FolderId = node.Id,
                FolderName = node.Name,
                CreatedOn = node.CreatedOn,
                ModifiedOn = new FolderModifiedOnJs
                {
                    Value = node.ModifiedOn ?? node.CreatedOn
                },
                NotificationState = new FolderNotificationStateJs(),
                HasChildren = node.Children.Count > 0,
                SubInstanceId = filesystem.SubInstanceId,
                FilesystemId = filesystem.Id
            }).ToList();

            // The order follows children and keeps only folders and files that passed the filters.
            // Example: children [folder F, file "abc", filtered file "xyz"] give ["<F's id>",
            // "abc"].
            var displayOrder = children
                .Where(node => node.IsFolder || files.Contains(node))
                .Select(node => node.IsFile ? node.TargetShortcut.Shortcut : node.Id.ToString())
                .ToList();

            // bool.ToString gives "True" or "False", so clients compare against those exact
            // strings.
            var additionalVars = new Dictionary<string, string>
            {
                { "isFsViewer", isFsViewer.ToString() }
            };

            return new ListingJs(null, folderRows, shortcutRows, displayOrder, additionalVars);
        }

        /// <summary>
        /// The prototype limit check of a transfer of ownership (FilesystemService's rule), as a
        /// response: null when the new owner may take the files.
        /// </summary>
        private ActionResult CheckDestinationUserFileLimit(User currentUser, User destinationUser, Guid destinationSubInstanceId,
            int numberOfPrototypesMoving, NHibernate.ISession session, bool isNewFsOwner)
        {
            var error = _FilesystemService.CheckDestinationUserFileLimit(currentUser, destinationUser, destinationSubInstanceId, numberOfPrototypesMoving, isNewFsOwner);
            // The service returns a message only when the limit would be exceeded. A null message
            // becomes a null result, meaning the transfer may go ahead.
            return error == null ? null : Json(ResponseObject.FailWithMessage(error));
        }
    }
}
