/*
 * Serves a user's recent files, folder breadcrumbs and folder listings, and lets a user ask a
 * workspace owner for access. GetRecents fetches its supporting data in batches before looping:
 * shortcuts, unread mentions, visible issues, their comments and read markers, each grouped by
 * shortcut id so the loop never queries per item. Modifier usernames are filled in by a second
 * pass, once all shortcut keys are known. The three folder-nav actions each find a starting node
 * in their own way and then share GetFolderPath, which builds the breadcrumb from the root down.
 * RequestInvite either accepts a pending invite or emails the workspace owner.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Config;
using zalledor.Authentication;
using Quaratia.Cloud.Mailer.Templates;
using zalledor.Infrastructure;
using zalledor.Security;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Shared;
using Quaratia.Atlassian.Connect;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using MessagePack;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using DateTime = System.DateTime;

namespace zalledor.Controllers;

public partial class FilesystemController : BaseController
{
    [HttpGet]
    [IsJson]
    [Authentication(AuthenticationRole.User)]
    [AllowReadOnlyMode]
    public async Task<ActionResult> GetRecents(User currentUser, FileType[] fileType, int limit = 10)
    {
        // Keeps the count between 0 and 50, so limit=200 becomes 50 and limit=-5 becomes 0.
        limit = Math.Clamp(limit, 0, 50);
        var session = _DbSessionManager.Current();

        var recents = Recent.GetRecentsByUser(currentUser, session, fileType, limit);
        // Each recent is a pair: Key carries the ShortcutKey and Date, and Value carries the path
        // and viewer details. These ids are reused below for mentions and read markers.
        var shortcutIds = recents.Select(recent => recent.Key.ShortcutKey.Id).ToList();
        var shortcuts = ShortcutKey.GetFromId(shortcutIds, session);

        var unreadMentions = await Mention.GetUnreadMentions(currentUser, shortcutIds, session);
        var issues = Issue.GetVisibleIssues(shortcuts, session);
        // A lookup returns an empty sequence for an absent key, so shortcuts with no issues,
        // comments or read markers are safe to index in the loop.
        var issuesShortcutLookup = issues.ToLookup(c => c.PackageInfo.ShortcutKey.Id);

        var issueComments = IssueComment.GetIssueCommentsByIssues(issues.ToList(), session);
        var commentsShortcutLookup = issueComments.ToLookup(c => c.Issue.PackageInfo.ShortcutKey.Id);

        var userIssueRead = UserIssueRead.GetAllForShortcutsUser(shortcutIds, currentUser.Id, session);
        var userIssueReadShortcutLookup = userIssueRead.ToLookup(c => c.ShortcutId);

        var recentsObjects = new List<RecentJs>();

        var unreadCommentsStartDate = _Current.GetUnreadCommentsStartDate();

        var shortcutKeys = new List<ShortcutKey>();
        // Keyed by target shortcut id, and the indexer in the loop expects a node for every
        // recent's shortcut.
        var shortcutNodes = FilesystemNode.GetFromTargetShortcut(shortcuts, session).ToDictionary(c => c.TargetShortcut.Id);
        // Declared here but assigned only after the loop, once every shortcut key has been
        // gathered.
        Dictionary<string, string> usernamesByShortcut;

        foreach (var recent in recents)
        {
            var isViewerFs = recent.Value.IsViewer;
            var shortcutKey = recent.Key.ShortcutKey;
            var shortcutNode = shortcutNodes[shortcutKey.Id];

            shortcutKeys.Add(shortcutKey);

            var issuesForShortcut = issuesShortcutLookup[shortcutKey.Id];
            var issueCommentsForShortcut = commentsShortcutLookup[shortcutKey.Id];
            var issueReadForShortcut = userIssueReadShortcutLookup[shortcutKey.Id];

            // The notification state is built only from the batched data loaded above plus the
            // unread-comments start date.
            var notificationState = await shortcutKey.GetFullNotificationState(currentUser, unreadCommentsStartDate,
                session, unreadMentions, issuesForShortcut, issueCommentsForShortcut, issueReadForShortcut);

            var shortcutJs = GetObjectForShortcut(HttpContext, shortcutNode, shortcutKey, isViewerFs, notificationState);
            var orgName = recent.Value.OrganizationName;
            var fsName = recent.Value.FilesystemName ?? Filesystem.DEFAULT_WORKSPACE_NAME;
            var folderName = recent.Value.FolderName;

            var hasGrandParent = recent.Value.HasGrandParent;
            // When the folder has a grandparent, "..." stands in for the hidden middle levels, so
            // org "Org", workspace "Team" and folder "Specs" give "Org/Team/.../Specs".
            var strings = hasGrandParent ? new string[]
            {
                orgName, fsName, "...", folderName
            } : new string[]
            {
                orgName, fsName, folderName
            };

            // Null or empty parts are dropped before joining. fsName never is, because of the
            // default name above. With no org and no folder the path is just the workspace name.
            var fullPath = string.Join("/", strings.Where(s => !string.IsNullOrEmpty(s)));

            var recentJs = new RecentJs
            {
                Shortcut = shortcutJs,
                Date = recent.Key.Date,
                Path = fullPath,
                OrganizationId = recent.Value.OrganizationId,
                FilesystemId = recent.Value.FilesystemId,
                FolderId = recent.Value.FolderId
            };

            recentsObjects.Add(recentJs);
        }

        // One call covers every collected shortcut key instead of one call per recent.
        usernamesByShortcut = await UserNameUtil.GetShortcutsToModifiedUsernames(_ProxyAuthentication, shortcutKeys, session);

        foreach (var recentsObject in recentsObjects)
        {
            // ModifiedBy is overwritten only when the shortcut string exists and appears in the
            // map. Otherwise it keeps the value GetObjectForShortcut set.
            if (recentsObject.Shortcut?.Shortcut != null &&
                usernamesByShortcut.TryGetValue(recentsObject.Shortcut.Shortcut, out var fullUsernames))
            {
                recentsObject.Shortcut.ModifiedBy = fullUsernames;
            }
        }

        var list = new ListJs<RecentJs>
        {
            Items = recentsObjects
        };

        var obj = new ResponseObject<ListJs<RecentJs>>()
        {
            success = true,
            data = list
        };

        return Json(obj);
    }

    [HttpPost]
    [IsJson]
    [PrototypeLoad]
    [Authentication(AuthenticationRole.FilesystemViewer)]
    [SkipLicenseCheck]
    public async Task<ActionResult> CreateRecent(User currentUser, string shortcut, ShortcutKey? shortcutKey = null)
    {
        // In read-only mode no recent is written, yet the client still gets success.
        if (AxConfig.Current.ReadOnlyMode)
        {
            // don't attempt to add recent
            return Json(ResponseObject.Success);
        }

        // A shortcut key that did not resolve is also reported as success, and nothing is
        // recorded.
        if (shortcutKey is null)
        {
            return Json(ResponseObject.Success);
        }

        var session = _DbSessionManager.CurrentWrite();

        if (session is null) return null;

        // The recent is written before the analytics event is sent.
        Recent.Create(currentUser.Id, shortcutKey, session);

        await _AnalyticsService.FileViewed(currentUser, shortcutKey);

        return Json(ResponseObject.Success);
    }

    [HttpGet]
    [IsJson]
    [NodeLoad]
    [Authentication(AuthenticationRole.FilesystemViewer)]
    [AllowReadOnlyMode]
    [LicenseCheck]
    public ActionResult GetFolderNavById(User currentUser, string folderId, FilesystemNode? fsNode)
    {
        var session = _DbSessionManager.Current();

        // A missing or soft-deleted node gets a failure that sends the client back to "/".
        if (fsNode is null || fsNode.DeletedOn is not null)
        {
            return Json(new ResponseObject()
            {
                success = false,
                redirecturl = "/"
            });
        }

        var path = GetFolderPath(fsNode, currentUser, session);
        var obj = new FolderNavJs()
        {
            breadcrumbJson = path
        };

        return Json(new ResponseObject<FolderNavJs>()
        {
            success = true,
            data = obj
        });
    }

    [HttpGet]
    [IsJson]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeShortcutKey("ShortcutKey.Read")]
    [AllowReadOnlyMode]
    [LicenseCheck]
    public ActionResult GetFolderNavByShortcutId(User currentUser, ShortcutKey? shortcutKey)
    {
        var session = _DbSessionManager.Current();
        // Finds the node that points at this shortcut. If none exists, the plain failure below
        // carries no redirect.
        var node = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        if (node is null)
        {
            return Json(ResponseObject.Fail);
        }

        var path = GetFolderPath(node, currentUser, session);
        var obj = new FolderNavJs()
        {
            breadcrumbJson = path
        };

        return Json(new ResponseObject<FolderNavJs>()
        {
            success = true,
            data = obj
        });
    }

    [HttpGet]
    [IsJson]
    [FilesystemLoad]
    [Authentication(AuthenticationRole.FilesystemViewer)]
    [AllowReadOnlyMode]
    [LicenseCheck]
    public ActionResult GetFolderNavByFilesystemId(User currentUser, string filesystemId, Filesystem? filesystem = null)
    {
        var session = _DbSessionManager.Current();
        // Starts the breadcrumb at the filesystem's root folder, so the path holds only the
        // filesystem entry.
        var root = FilesystemNode.GetRootFolderForFilesystem(filesystem, session);
        var path = GetFolderPath(root, currentUser, session);

        var obj = new FolderNavJs()
        {
            breadcrumbJson = path
        };

        return Json(new ResponseObject<FolderNavJs>()
        {
            success = true,
            data = obj
        });
    }

    /// <summary>
    /// Builds breadcrumb items from the root to fsNode. The first element of the ancestor list is
    /// treated as the root, so the ancestors must be ordered from the root down. currentUser may be
    /// null, in which case isOwner is false.
    /// </summary>
    public static List<FolderNavItemJs> GetFolderPath(FilesystemNode fsNode, User currentUser, ISession session)
    {
        var filesystem = fsNode.Filesystem;
        var ancestors = FilesystemNode.GetAncestors(fsNode, session);
        // Appends the node itself so it becomes the last crumb. When fsNode is the root and has no
        // ancestors, the list holds only the root.
        ancestors.Add(fsNode);

        var rootNode = ancestors.First();
        var shortcutKey = rootNode.TargetShortcut;

        var path = new List<FolderNavItemJs>();

        // The first crumb describes the filesystem, not the root folder: its id is the filesystem
        // id, and the root node's id goes in fsRootFolderId.
        path.Add(new FolderNavItemJs()
        {
            id = filesystem.Id.ToString(),
            name = filesystem.DisplayName,
            type = rootNode.NodeType,
            isOwner = currentUser is not null && filesystem.User.Id == currentUser.Id,
            isFilesystem = true,
            isDefaultFs = filesystem.IsDefault(),
            fsRootFolderId = rootNode.Id,
            shortcutType = shortcutKey?.Type,
            Shortcut = shortcutKey?.Shortcut,
            IconData = shortcutKey?.GetTypedIconData(),
            subInstanceId = filesystem.SubInstanceId
        });

        // Skips the root because it is already shown as the filesystem crumb. For root→A→B with
        // fsNode B, the result is [filesystem, A, B].
        foreach (var ancestor in ancestors.Skip(1))
        {
            // File crumbs are identified by their shortcut string and folder crumbs by their node
            // id.
            var id = ancestor.IsFile ? ancestor.TargetShortcut.Shortcut : ancestor.Id.ToString();
            var ancestorShortcutKey = ancestor.TargetShortcut;

            path.Add(new FolderNavItemJs()
            {
                id = id,
                name = ancestor.Name,
                type = ancestor.NodeType,
                shortcutType = ancestorShortcutKey?.Type,
                Shortcut = ancestorShortcutKey?.Shortcut,
                IconData = ancestorShortcutKey?.GetTypedIconData()
            });
        }

        return path;
    }

    [HttpGet]
    [IsJson]
    [NodeLoad]
    [Authentication(AuthenticationRole.FilesystemViewer)]
    [AllowReadOnlyMode]
    [LicenseCheck]
    public async Task<ActionResult> GetFolderContents(User currentUser, string? folderId, FilesystemNode? fsNode,
        SharedFilesystemMapping? currSharedFsMapping, bool isMobileApp = false)
    {
        // A missing or deleted folder sends the client back to "/" instead of returning a listing.
        if (fsNode is null || fsNode.DeletedOn is not null)
        {
            return Json(new ResponseObject()
            {
                success = false,
                redirecturl = "/"
            });
        }

        var result = new ResponseObject<ListingJs>() { success = true };

        // The mobile flag is passed through, while the view filters take their defaults.
        result.data = await GetObjectForFolderListing(currentUser, fsNode, currSharedFsMapping, isMobileApp);

        return Json(result);
    }

    [HttpGet]
    [IsJson]
    [NodeLoad]
    [Authentication(AuthenticationRole.FilesystemViewer)]
    [AllowReadOnlyMode]
    [LicenseCheck]
    public async Task<ActionResult> GetFilesystemNodeContents(User currentUser, string? folderId, FilesystemNode? fsNode,
        SharedFilesystemMapping? currSharedFsMapping, WorkspaceViewFilter workspaceViewFilter = WorkspaceViewFilter.All, Guid[]? assigneeFilter = null)
    {
        if (fsNode is null || fsNode.DeletedOn is not null)
        {
            // Unlike GetFolderContents, this failure carries no redirect url.
            return Json(ResponseObject.Fail);
        }

        var result = new ResponseObject<ListingJs>() { success = true };

        // The mobile flag is always false here, while the workspace view and assignee filters are
        // passed through.
        result.data = await GetObjectForFolderListing(currentUser, fsNode, currSharedFsMapping, false, workspaceViewFilter, assigneeFilter);

        return Json(result);
    }

    [HttpPost]
    [IsJson]
    [Authentication(AuthenticationRole.User)]
    public async Task<ActionResult> RequestInvite(User currentUser, string shortcut)
    {
        var session = _DbSessionManager.Current();
        var shortcutKey = ShortcutKey.GetFromShortcut(shortcut, session);

        // A soft-deleted shortcut is reported as not found, the same as a missing one.
        if (shortcutKey is null || shortcutKey.DeletedOn is not null)
        {
            return Json(ResponseObject.FailWithMessage("The file was not found."));
        }

        var fsNode = FilesystemNode.GetFromTargetShortcut(shortcutKey, session);

        if (fsNode is null)
        {
            return Json(ResponseObject.Fail);
        }

        var filesystem = fsNode.Filesystem;
        var clientBaseUrl = HostUrlFunctions.GetEmailContext(HttpContext).ClientUrl;

        // Adds a trailing slash when missing, so the project link becomes
        // ".../project/{shortcut}/overview" rather than joining the host and path without a slash.
        if (!clientBaseUrl.EndsWith('/')) clientBaseUrl += "/";

        var workspaceUrl = LinkUtility.GenWorkspaceLink(clientBaseUrl, filesystem.Id);
        var projectUrl = clientBaseUrl + $"project/{shortcut}/overview";
        // A default filesystem is treated as the owner's private workspace, which has no shared
        // invite records to check.
        var isPrivateWorkspace = filesystem.IsDefault();

        // If the workspace is not private workspace, check if there is already an existing invite or one that got requeseted before.
        if (!isPrivateWorkspace)
        {
            var existingInvite = SharedFilesystemMapping.GetFromUserAndFilesystem(currentUser, filesystem, session);
            if (existingInvite is not null)
            {
                // Accepted true means access already exists. Accepted null means a pending
                // request, which is accepted right here. Accepted false falls through and sends a
                // fresh request email.
                if (existingInvite.Accepted ?? false)
                {
                    return Json(ResponseObject.FailWithMessage("Workspace access has already been granted."));
                }

                if (existingInvite.Accepted is null)
                {
                    // If the invite was requested or resent, accept it and show confirmation screen.
                    await _FilesystemService.InviteRespond(currentUser, filesystem, existingInvite, accept: true);

                    var existingInviteResponse = new RequestInviteResponse
                    {
                        IsForPrivateWorkspace = isPrivateWorkspace,
                        AcceptedExistingFilesystemInvite = true
                    };

                    return Json(new ResponseObject<RequestInviteResponse>
                    {
                        success = true,
                        data = existingInviteResponse
                    });
                }
            }
        }

        // The sender's display name comes from the nickname returned here, so it may be null.
        var sso = await _ProxyAuthentication.SyncUserEmailAndGetSso(currentUser, true);

        var wsInviteModel = new WorkspaceInviteRequestedModel
        {
            // Common properties
            SenderEmail = currentUser.DisplayEmail,
            SenderName = sso?.nickname,
            RecipientEmail = filesystem.User.Email,
            RecipientUserId = filesystem.User.Id,

            // Workspace properties
            WorkspaceName = isPrivateWorkspace ? Filesystem.DEFAULT_WORKSPACE_NAME : filesystem.Name,
            WorkspaceId = filesystem.Id,
            WorkspaceUrl = workspaceUrl,
            SubInstanceId = HostUrlFunctions.GetSubInstanceGuid(HttpContext),

            // Project properties
            Shortcut = shortcut,
            ProjectName = shortcutKey.Name,
            ProjectUrl = projectUrl,
        };

        // The private and shared cases use different email templates, but both go to the
        // filesystem owner.
        if (isPrivateWorkspace)
        {
            await _EmailService.RequestPrivateWorkspaceInvite(filesystem.User.Email, wsInviteModel,
                HostUrlFunctions.GetEmailContext(HttpContext));
        }
        else
        {
            await _EmailService.RequestWorkspaceInvite(filesystem.User.Email, wsInviteModel,
                HostUrlFunctions.GetEmailContext(HttpContext));
        }


        var response = new RequestInviteResponse
        {
            IsForPrivateWorkspace = isPrivateWorkspace
        };

        return Json(new ResponseObject<RequestInviteResponse>
        {
            success = true,
            data = response
        });
    }

}
