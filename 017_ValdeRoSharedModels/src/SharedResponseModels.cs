/*
 * Shapes the data that controllers return and that notifications carry: single sign-on responses
 * built from a User, reply wrappers with optional payloads, search result containers, notification
 * event arguments and assorted small result types. SsoResponse copies a user's fields, and
 * ExtendedSsoResponse adds identity-provider fields on top of it. RpResponseObject can wrap an
 * SsoResponse by copying its four ResponseObject fields and then its authentication fields. Every
 * notification argument inherits a fresh Guid Id from NotificationEventArgs. The project, move and
 * delete arguments lowercase shortcut strings. The folder and project arguments name a folder by
 * its target shortcut when the node is a file, and by its Guid text otherwise.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Newtonsoft.Json;

#endregion

namespace ValdeRo.Shared.Models
{
    /// <summary>
    /// Property names are lowercase and are used as written, so renaming one changes the member
    /// name that any name-based serializer reads or writes.
    /// </summary>
    public class SsoResponse : ResponseObject
    {
        /// <summary>
        /// Creates an empty instance. Every property keeps its default: Guid.Empty, false, null or
        /// DateTime.MinValue.
        /// </summary>
        public SsoResponse()
        {
        }

        /// <summary>
        /// The user is dereferenced at once, so it must be non-null. The identity and status fields
        /// are always copied. serverVersion, authToken, verifyAccountUrl, profileImageUrl,
        /// isReviewer and meta are never set here and stay at their defaults until the caller fills
        /// them.
        /// </summary>
        public SsoResponse(User user, SsoResponseOptions options = null)
        {
            userId = user.Id;
            userEmail = user.DisplayEmail;
            verified = user.Verified;
            pending = user.Pending;
            isRpEnterprise = user.IsRpEnterprise;
            isWhitelisted = user.IsWhitelisted;
            welcomeEmailSent = user.WelcomeEmailSent;
            localTimeZone = user.LocalTimeZone;

            // A null options object counts as no profile. In that case nickname and bio stay null
            // and modifiedOn stays DateTime.MinValue.
            if (options != null && options.IncludeProfile)
            {
                nickname = user.Nickname;
                bio = user.Bio;
                modifiedOn = user.ModifiedOn;
            }
        }

        /// <summary>
        /// Chaining to the user constructor fills the base fields first. The sub-instance values
        /// are added only when options is non-null and IncludeSubInstanceInfo is true; otherwise
        /// trialDaysLeft, quaratiaRpRole and userType stay 0 and isTrialActive stays false.
        /// </summary>
        public SsoResponse(User user, Guid subInstanceId, SsoResponseOptions options = null) : this(user, options)
        {
            if (options != null && options.IncludeSubInstanceInfo)
            {
                SetSubInstanceInfo(user, subInstanceId);
            }
        }

        /// <summary>
        /// Public so a caller can add the per-sub-instance values to a response that was built
        /// without them. Each value is computed from the user for the given subInstanceId.
        /// </summary>
        public void SetSubInstanceInfo(User user, Guid subInstanceId)
        {
            trialDaysLeft = user.GetTrialDays(subInstanceId);
            isTrialActive = user.IsTrialActive(subInstanceId);
            // The role is stored as its underlying integer, so reordering or renumbering the enum
            // changes the number that clients receive.
            quaratiaRpRole = (int)user.GetQuaratiaRpRole(subInstanceId);
            // This calls a User overload that takes a Guid, not object.GetType(). The result is
            // cast to int in the same way as the role.
            userType = (int)user.GetType(subInstanceId);
        }

        public Guid userId { get; set; }
        public string userEmail { get; set; }
        public bool verified { get; set; }
        public bool pending { get; set; }
        /// <summary>
        /// Not filled by any constructor here; the code that issues the response sets it.
        /// </summary>
        public string serverVersion { get; set; }
        public string authToken { get; set; }
        public string verifyAccountUrl { get; set; }
        public string nickname { get; set; }
        public string bio { get; set; }
        public string profileImageUrl { get; set; }
        public DateTime modifiedOn { get; set; }

        public bool isRpEnterprise { get; set; }
        public bool isWhitelisted { get; set; }
        public bool isReviewer { get; set; }
        /// <summary>
        /// Stays null unless set, so readers must allow for a missing dictionary.
        /// </summary>
        public Dictionary<string, string> meta { get; set; }
        public bool welcomeEmailSent { get; set; }
        public string localTimeZone { get; set; }
        public int trialDaysLeft { get; set; }
        public bool isTrialActive { get; set; }
        public int quaratiaRpRole { get; set; }
        public int userType { get; set; }
    }

    /// <summary>
    /// Adds identity-provider fields to SsoResponse. IdpSessionId is never set by its constructor.
    /// </summary>
    public class ExtendedSsoResponse : SsoResponse
    {
        public ExtendedSsoResponse()
        {
        }

        /// <summary>
        /// Unlike the base constructors, this one reads options directly, so callers must pass a
        /// non-null options object.
        /// </summary>
        public ExtendedSsoResponse(User user, Guid subInstanceId, SsoResponseOptions options) : base(user,
            subInstanceId,
            options)
        {
            // Identity-provider info is included by default. It is copied when
            // IncludeIdentityProviderInfo is null or true. Only an explicit false skips it, which
            // leaves IdentityProviderId null and IsIdpAdmin false.
            if (!options.IncludeIdentityProviderInfo.HasValue || options.IncludeIdentityProviderInfo.Value)
            {
                IdentityProviderId = user.IdentityProviderId;
                IsIdpAdmin = user.IsIdpAdmin;
            }
        }

        public Guid? IdentityProviderId { get; set; }
        public bool IsIdpAdmin { get; set; }
        public string IdpSessionId { get; set; }
    }

    /// <summary>
    /// Carries two version strings. Both are null until set.
    /// </summary>
    public class VersionInfoResponse
    {
        public VersionInfoResponse()
        {
        }

        public string BuildVersion { get; set; }
        public string EnterpriseVersion { get; set; }
    }

    /// <summary>
    /// Reports two flags about how an invite request was resolved. Both are false by default.
    /// </summary>
    public class RequestInviteResponse
    {
        public RequestInviteResponse()
        {
        }
        
        public bool IsForPrivateWorkspace { get; set; }
        public bool AcceptedExistingFilesystemInvite { get; set; }
    }

    /// <summary>
    /// The reply wrapper. It holds the success, message, errorMessage and redirecturl fields from
    /// ResponseObject, plus an error category, a payload and user details.
    /// </summary>
    public class RpResponseObject : ResponseObject
    {
        public RpResponseObject()
        {
        }

        /// <summary>
        /// Copies only the four ResponseObject fields, so the response must be non-null. Payload,
        /// ErrorType, AuthToken and the user fields keep their defaults.
        /// </summary>
        public RpResponseObject(ResponseObject response)
        {
            success = response.success;
            message = response.message;
            errorMessage = response.errorMessage;
            redirecturl = response.redirecturl;
        }

        /// <summary>
        /// The cast makes overload resolution pick the ResponseObject constructor. Without it the
        /// call would target this same constructor, which C# rejects. The authentication fields are
        /// copied after the shared fields are filled.
        /// </summary>
        public RpResponseObject(SsoResponse ssoResponse) : this((ResponseObject)ssoResponse)
        {
            AuthToken = ssoResponse.authToken;
            UserEmail = ssoResponse.userEmail;
            UserId = ssoResponse.userId;
        }

        /// <summary>
        /// message defaults to an empty string rather than null. errorMessage and redirecturl stay
        /// unset.
        /// </summary>
        public RpResponseObject(bool success, RpErrorTypes errorType = RpErrorTypes.None, string message = "")
        {
            this.success = success;
            this.message = message;
            ErrorType = errorType;
        }

        /// <summary>
        /// Untyped payload. RpResponseObject&lt;T&gt; hides it with a typed property that has
        /// separate storage.
        /// </summary>
        public object Payload { get; set; }
        public RpErrorTypes ErrorType { get; set; }
        public string AuthToken { get; set; }

        public Guid? ExceptionId { get; set; }

        public DateTime? DeletedOn { get; set; }

        public string UserEmail { get; set; }
        public Guid UserId { get; set; }
    }

    /// <summary>
    /// The typed Payload is declared with new, so it has its own backing field. A value set through
    /// RpResponseObject&lt;T&gt; is not visible when the same object is read through an
    /// RpResponseObject reference, and the reverse also holds.
    /// </summary>
    public class RpResponseObject<T> : RpResponseObject
    {
        public new T Payload { get; set; }
    }

    /// <summary>
    /// Pairs a license with its owner's email on top of the shared response fields.
    /// </summary>
    public class AseLicenseResponseObject : ResponseObject
    {
        public AseLicenseResponseObject()
        {
        }

        public LicenseJs License { get; set; }
        public string OwnerEmail { get; set; }
    }

    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns false for a null receiver instead of throwing, because an extension method can
        /// be called on null. NotNullWhen(true) tells nullable analysis that the receiver is
        /// non-null after a true result.
        /// </summary>
        public static bool Success([NotNullWhen(true)] this ResponseObject responseObject)
        {
            return responseObject != null && responseObject.success;
        }
    }

    #region Filesystem

    /// <summary>
    /// Pairs a filesystem with the Guid of its root folder.
    /// </summary>
    public class FilesystemFolderInfo
    {
        public Guid RootFolderId { get; set; }
        public FilesystemJs FilesystemInfo { get; set; }
    }

    #endregion

    #region Search

    /// <summary>
    /// Unlike DeepSearchDataJs, these lists are not initialized, so each one stays null until the
    /// producer assigns it.
    /// </summary>
    public class FilesystemSearchDataJs
    {
        public List<SearchFilesystemJs> Filesystems { get; set; }
        public List<SearchShortcutJs> Shortcuts { get; set; }
        public List<SearchFolderRowJs> Folders { get; set; }
    }

    public class SearchFilesystemJs
    {
        public string Path { get; set; }
        public FilesystemJs Filesystem { get; set; }
    }

    public class SearchShortcutJs
    {
        public bool IsArchived { get; set; }
        public string Path { get; set; }
        public ShortcutJs Shortcut { get; set; }
    }

    public class SearchFolderRowJs
    {
        public bool IsViewer { get; set; }
        public bool IsArchived { get; set; }
        public string Path { get; set; }
        public FolderRowJs Folder { get; set; }
        public Guid FilesystemId { get; set; }
        public Guid SubInstanceId { get; set; }
    }

    /// <summary>
    /// Every result list starts empty, so producers can Add without null checks and consumers get
    /// empty lists instead of null. DebugInfo and Exception are plain strings set by the producer.
    /// </summary>
    public class DeepSearchDataJs
    {
        public List<WorkspaceSearchJs> WorkspaceNameResults { get; set; } = new();
        public List<FolderSearchJs> FolderNameResults { get; set; } = new();
        public List<ProjectSearchJs> ProjectNameResults { get; set; } = new();
        public List<PageNameSearchJs> PageNameResults { get; set; } = new();
        public List<RpSearchJs> RpResults { get; set; } = new();
        public List<CanvasSearchJs> CanvasResults { get; set; } = new();
        public List<DocumentSearchJs> DocumentResults { get; set; } = new();
        public List<CommentSearchJs> CommentResults { get; set; } = new();
        public List<NoteSearchJs> NotesResults { get; set; } = new();
        public string DebugInfo { get; set; }
        public string Exception { get; set; }
    }

    /// <summary>
    /// Base for every deep-search hit. Because Id is required, any object initializer that omits it
    /// fails to compile. Score is nullable, so a hit may carry no score.
    /// </summary>
    public class DeepSearchJs
    {
        public required string Id { get; set; }
        public string Highlight { get; set; }
        public Guid FilesystemId { get; set; }
        public string Shortcut { get; set; }
        public double? Score { get; set; }
        public string DebugInfo { get; set; }
        public string[] MatchedQueries { get; set; }
    }

    /// <summary>
    /// Each subclass adds only the field that locates its kind of hit, such as a node Guid, a page
    /// id, an object id or a text node id.
    /// </summary>
    public class WorkspaceSearchJs : DeepSearchJs
    {
        public Guid NodeId { get; set; }
    }

    public class FolderSearchJs : DeepSearchJs
    {
        public Guid NodeId { get; set; }
    }

    public class ProjectSearchJs : DeepSearchJs
    {
        public Guid NodeId { get; set; }
        /// <summary>
        /// Records which part of the project matched, as an enum value.
        /// </summary>
        public ProjectHitType HitType { get; set; }
    }

    public class PageNameSearchJs : DeepSearchJs
    {
        public string ShortPageId { get; set; }
    }

    public class RpSearchJs : DeepSearchJs
    {
        public string PageName { get; set; }
        public string ShortPageId { get; set; }
    }

    public class CanvasSearchJs : DeepSearchJs
    {
        public string ObjectId { get; set; }
    }

    public class DocumentSearchJs : DeepSearchJs
    {
        public string TextNodeId { get; set; }
    }

    /// <summary>
    /// Locates a comment hit by page name, page id and issue code. All three are strings.
    /// </summary>
    public class CommentSearchJs : DeepSearchJs
    {
        public string PageName { get; set; }
        public string PageId { get; set; }
        public string IssueCode { get; set; }
    }

    /// <summary>
    /// Adds no fields. The separate type gives NotesResults its own element type.
    /// </summary>
    public class NoteSearchJs : DeepSearchJs
    {
    }

    #endregion

    #region Errors
    /// <summary>
    /// Carries one API error category.
    /// </summary>
    public class ApiErrorData
    {
        public ApiErrorTypes ApiErrorType { get; set; }
    }
    #endregion

    #region Notification events

    /// <summary>
    /// Each instance gets a new Guid in this constructor. Every derived constructor here calls it
    /// implicitly, so every event carries a distinct Id. Only derived classes can reassign it
    /// through the protected setter.
    /// </summary>
    public class NotificationEventArgs
    {
        public Guid Id { get; protected set; }

        public NotificationEventArgs()
        {
            Id = Guid.NewGuid();
        }
    }

    public class ProjectChangedArgs : NotificationEventArgs
    {
        /// <summary>
        /// The attribute tells System.Text.Json to build instances through this constructor,
        /// because the properties have no setters. shortcut must be non-null since it is lowercased
        /// with the invariant culture. Id is not a parameter, so it comes from the base
        /// constructor.
        /// </summary>
        [System.Text.Json.Serialization.JsonConstructor]
        public ProjectChangedArgs(string shortcut, Guid filesystemId, string folderId, Guid userId)
        {
            Shortcut = shortcut.ToLowerInvariant();
            FilesystemId = filesystemId;
            FolderId = folderId;
            UserId = userId;
        }

        /// <summary>
        /// The node must have a Filesystem. If it has no Parent, FolderId stays null.
        /// </summary>
        public ProjectChangedArgs(ShortcutKey shortcutKey, FilesystemNode node, User currentUser)
        {
            Shortcut = shortcutKey.Shortcut.ToLowerInvariant();
            FilesystemId = node.Filesystem.Id;
            UserId = currentUser.Id;

            if (node.Parent != null)
            {
                var folder = node.Parent;

                // The parent folder is named by its target shortcut when it has one, otherwise by
                // its Guid text. For example, a parent with shortcut "ab12" gives "ab12", and a
                // parent without one gives the Guid string.
                FolderId = folder.TargetShortcut != null ? folder.TargetShortcut.Shortcut : folder.Id.ToString();
            }
        }

        public string Shortcut { get; }
        public Guid FilesystemId { get; }
        public string FolderId { get; }
        public Guid UserId { get; }
    }

    public class ProjectMovedArgs : NotificationEventArgs
    {
        /// <summary>
        /// Chains to the string constructor, so the lowercasing rule lives in one place.
        /// </summary>
        public ProjectMovedArgs(ShortcutKey shortcutKey) : this(shortcutKey.Shortcut)
        {
        }

        public ProjectMovedArgs(string shortcut)
        {
            Shortcut = shortcut.ToLowerInvariant();
        }

        public string Shortcut { get; }
    }
    
    public class ProjectDeletedArgs : NotificationEventArgs
    {
        /// <summary>
        /// Chains to the string constructor, so the lowercasing rule lives in one place.
        /// </summary>
        public ProjectDeletedArgs(ShortcutKey shortcutKey) : this(shortcutKey.Shortcut)
        {
        }

        public ProjectDeletedArgs(string shortcut)
        {
            Shortcut = shortcut.ToLowerInvariant();
        }

        public string Shortcut { get; }
    }

    /// <summary>
    /// UserId is stored as a string here, while the other event arguments store a Guid.
    /// </summary>
    public class CreateFolderArgs : NotificationEventArgs
    {
        public Guid FilesystemId { get; }
        public string UserId { get; }
        public string NewFolderId { get; set; }
        public string NewFolderName { get; set; }
        public string FolderId { get; }
        public string ParentFolderId { get; }

        /// <summary>
        /// newFolder and parentFolder must be non-null. grandParentFolder may be null.
        /// </summary>
        public CreateFolderArgs(User currentUser,
            FilesystemNode newFolder,
            FilesystemNode parentFolder,
            FilesystemNode grandParentFolder)
        {
            FilesystemId = newFolder.Filesystem.Id;
            UserId = currentUser.Id.ToString();
            NewFolderId = newFolder.Id.ToString();
            NewFolderName = newFolder.Name.ToString();
            // When the parent is a file, it is named by its TargetShortcut, which must then be
            // non-null. The shortcut is taken as is, without lowercasing. Otherwise the parent is
            // named by its Guid text.
            FolderId = parentFolder.IsFile
                ? parentFolder.TargetShortcut.Shortcut
                : parentFolder.Id.ToString();

            // With no grandparent, ParentFolderId stays null. The same file-or-Guid rule applies
            // when there is one.
            if (grandParentFolder != null)
            {
                ParentFolderId = grandParentFolder.IsFile
                    ? grandParentFolder.TargetShortcut.Shortcut
                    : grandParentFolder.Id.ToString();
            }
        }
    }

    /// <summary>
    /// Carries the folder Guid and its name as read from the node at construction.
    /// </summary>
    public class RenameFolderArgs : NotificationEventArgs
    {
        public RenameFolderArgs(User currentUser, FilesystemNode folder)
        {
            FilesystemId = folder.Filesystem.Id;
            UserId = currentUser.Id;
            FolderId = folder.Id;
            FolderName = folder.Name;
        }

        public Guid FilesystemId { get; }
        public Guid UserId { get; }
        public Guid FolderId { get; }
        public string FolderName { get; }
    }

    /// <summary>
    /// Carries only the user and filesystem Guids. Receivers read the new access level elsewhere.
    /// </summary>
    public class UpdateAccessLevelArgs : NotificationEventArgs
    {
        public UpdateAccessLevelArgs(User user, Filesystem filesystem)
        {
            UserId = user.Id;
            FilesystemId = filesystem.Id;
        }

        public Guid UserId { get; }
        public Guid FilesystemId { get; }
    }

    /// <summary>
    /// FolderId is always the folder's Guid text. Only the parent can resolve to a shortcut.
    /// </summary>
    public class CreateProjectArgs : NotificationEventArgs
    {
        public CreateProjectArgs(User currentUser, FilesystemNode folder, FilesystemNode parentFolder)
        {
            FilesystemId = folder.Filesystem.Id;
            UserId = currentUser.Id;
            FolderId = folder.Id.ToString();

            // A null parentFolder leaves ParentFolderId null. A file parent must have a
            // TargetShortcut.
            if (parentFolder != null)
            {
                ParentFolderId = parentFolder.IsFile
                    ? parentFolder.TargetShortcut.Shortcut
                    : parentFolder.Id.ToString();
            }
        }

        public Guid FilesystemId { get; }
        public Guid UserId { get; set; }
        public string FolderId { get; }
        public string ParentFolderId { get; set; }
    }

    public class MoveFilesystemItemsArgs : NotificationEventArgs
    {
        public MoveFilesystemItemsArgs(
            Filesystem filesystem,
            User user,
            IEnumerable<ShortcutKey> shortcuts,
            IEnumerable<FilesystemNode> folders,
            MoveFilesystemItemsResponse response)
        {
            FilesystemId = filesystem.Id;
            UserId = user.Id;
            // ToList enumerates the inputs once, at construction, so later changes to the source
            // sequences do not reach the event. Shortcuts are lowercased, and folders become Guid
            // strings.
            Shortcuts = shortcuts.Select(s => s.Shortcut.ToLower()).ToList();
            Folders = folders.Select(f => f.Id.ToString()).ToList();
            Response = response;
        }

        public Guid FilesystemId { get; }
        public Guid UserId { get; }
        public List<string> Shortcuts { get; }
        public List<string> Folders { get; }
        public MoveFilesystemItemsResponse Response { get; }
    }

    public class DeleteFilesystemItemsArgs : NotificationEventArgs
    {
        public DeleteFilesystemItemsArgs(
            Filesystem filesystem,
            User user,
            IEnumerable<ShortcutKey> shortcutKeys,
            IEnumerable<FilesystemNode> filesystemFolders,
            DeleteFilesystemItemsResponse response)
        {
            FilesystemId = filesystem.Id;
            UserId = user.Id;
            // Same snapshot rule as the move arguments: shortcuts are lowercased and folders
            // become Guid strings when the object is built.
            Shortcuts = shortcutKeys.Select(s => s.Shortcut.ToLower()).ToList();
            Folders = filesystemFolders.Select(f => f.Id.ToString()).ToList();
            Response = response;
        }

        public Guid FilesystemId { get; }
        public Guid UserId { get; }
        public List<string> Shortcuts { get; }
        public List<string> Folders { get; }
        public DeleteFilesystemItemsResponse Response { get; }
    }
    
    public class LeaveOrDeleteUsersFromOrganizationArgs : NotificationEventArgs
    {
        public LeaveOrDeleteUsersFromOrganizationArgs(List<Guid> usersIds, SubInstance organization,
            Guid? newOwnerId = null)
        {
            // The list is stored by reference, not copied, so changes the caller makes afterward
            // appear in the event.
            UsersIds = usersIds;
            SubInstanceId = organization.Id;
            // A null NewOwnerId means no new owner was given.
            NewOwnerId = newOwnerId;
        }

        public List<Guid> UsersIds { get; }
        public Guid SubInstanceId { get; }
        public Guid? NewOwnerId { get; }
    }

    public class DeleteOrganizationArgs : NotificationEventArgs
    {
        public DeleteOrganizationArgs(SubInstance organization)
        {
            SubInstanceId = organization.Id;
        }

        public Guid SubInstanceId { get; }
    }

    public class RenameOrganizationArgs : NotificationEventArgs
    {
        /// <summary>
        /// Captures the organization's name at construction, so a later rename of the same object
        /// is not reflected.
        /// </summary>
        public RenameOrganizationArgs(SubInstance organization)
        {
            SubInstanceId = organization.Id;
            NewName = organization.Name;
        }

        public Guid SubInstanceId { get; }
        public string NewName { get; }
    }

    public class UserOrganizationAccessChangedArgs : NotificationEventArgs
    {
        public UserOrganizationAccessChangedArgs(SubInstance organization, User user)
        {
            UserId = user.Id;
            SubInstanceId = organization.Id;
        }

        public Guid UserId { get; }
        public Guid SubInstanceId { get; }
    }

    public class WorkspaceInvitedArgs : NotificationEventArgs
    {
        /// <summary>
        /// Chains to the Guid constructor. The owner and mention fields are set afterward by the
        /// caller.
        /// </summary>
        public WorkspaceInvitedArgs(Filesystem filesystem) : this(filesystem.Id)
        {
        }

        public WorkspaceInvitedArgs(Guid filesystemId)
        {
            FilesystemId = filesystemId;
        }

        public Guid FilesystemId { get; }
        public bool InvitedByMention { get; set; }
        public string OwnerName { get; set; }
        public string OwnerEmail { get; set; }
        public string OwnerProfileImage { get; set; }
        public string MentionComment { get; set; }
    }

    /// <summary>
    /// Has no constructor besides the default, so every field is null until the creator sets it.
    /// Only Id is filled automatically.
    /// </summary>
    public class UserMentionedArgs : NotificationEventArgs
    {
        public string Shortcut { get; set; }
        public string PageId { get; set; }
        public string SourceId { get; set; }
        public string Message { get; set; }
        public string AuthorEmail { get; set; }
        public string AuthorName { get; set; }
        public string AuthorProfileImage { get; set; }
        public string MentionType { get; set; }
    }

    public class WorkspaceActivityEventArgs : NotificationEventArgs
    {
        /// <summary>
        /// Chains to the Guid constructor, which stores only the filesystem Guid.
        /// </summary>
        public WorkspaceActivityEventArgs(Filesystem filesystem) : this(filesystem.Id)
        {
        }

        public WorkspaceActivityEventArgs(Guid filesystemId)
        {
            FilesystemId = filesystemId;
        }

        public Guid FilesystemId { get; }
    }

    #endregion

    #region Misc Model's for controller responses

    public class ResetPasswordValidateJs
    {
        public string Email { get; set; }
    }

    /// <summary>
    /// Lowercase names are kept as written, like SsoResponse.
    /// </summary>
    public class UserProfileJs
    {
        public Guid userId { get; set; }
        public string userEmail { get; set; }
        public string username { get; set; }
        public string profileImg { get; set; }
    }

    /// <summary>
    /// A share status with a read-only flag, its message and a sub-instance flag.
    /// </summary>
    public class ShareStatusJs
    {
        public bool success { get; set; }
        public bool readOnlyMode { get; set; }
        public string readOnlyMessage { get; set; }

        public bool isSubInstance { get; set; }
    }

    /// <summary>
    /// children is virtual so file nodes can override it and attach their own serialization
    /// attribute.
    /// </summary>
    public class TreeNodeJs
    {
        public string name { get; set; }
        public string id { get; set; }
        public virtual List<TreeNodeJs> children { get; set; }
    }

    public class TreeNodeFileJs : TreeNodeJs
    {
        public string filetype { get; set; }
        public string rpmajorversion { get; set; }

        /// <summary>
        /// With Newtonsoft.Json, a file node whose children is null leaves the member out entirely.
        /// A plain TreeNodeJs still writes it as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public override List<TreeNodeJs> children { get; set; }
    }

    public class TreeNodeWorkspaceJs : TreeNodeJs
    {
        /// <summary>
        /// With Newtonsoft.Json, a null owner leaves the member out instead of writing null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public SsoResponse owner { get; set; }

        public bool defaultWorkspace { get; set; }
        public bool isFavorite { get; set; }
        public bool isFolder { get; set; }
        public bool explicitlyJoined { get; set; }
        public bool inviteOnly { get; set; }
    }

    public class CloudLibrariesJs
    {
        /// <summary>
        /// Starts as an empty list, so a response with no libraries serializes an empty array.
        /// </summary>
        public List<CloudLibraryJs> defaultLibraries { get; set; } = new();
    }

    public class CloudLibraryJs
    {
        public string shortcut { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string fileType { get; set; }
    }

    public class TimeZoneJs
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// The UTC offset is expressed in minutes as a double, so a zone of UTC+5:30 gives 330.
        /// </summary>
        public double baseUtcOffsetMinutes { get; set; }
    }

    public class DiskoEnabledJs
    {
        public bool enabled { get; set; }
        public bool simsEnabled { get; set; }
    }

    public class SearchEnabledJs
    {
        public bool enabled { get; set; }
    }
    
    /// <summary>
    /// Mixes enum-typed and nullable fields. shortcutType, subInstanceId and fsRootFolderId stay
    /// null when they do not apply.
    /// </summary>
    public class FolderNavItemJs
    {
        public string id { get; set; }
        public string name { get; set; }
        public FilesystemNode.Type type { get; set; }
        public FileType? shortcutType { get; set; }
        public bool isFilesystem { get; set; }
        public Guid? subInstanceId { get; set; }
        public Guid? fsRootFolderId { get; set; }
        public bool isDefaultFs { get; set; }
        public bool isOwner { get; set; }
        public string Shortcut { get; set; }
        public IconData IconData { get; set; }
    }

    public class FolderNavJs
    {
        public List<FolderNavItemJs> breadcrumbJson { get; set; }
    }

    public class ShortcutPluginPageMappingJs
    {
        public Guid Id { get; set; }
        public string PageName { get; set; }
    }

    /// <summary>
    /// Priority is nullable, so an unset priority is distinct from 0. taggedPages is null until
    /// assigned.
    /// </summary>
    public class ShortcutPluginMappingJs
    {
        public Guid Id { get; set; }
        public string PluginName { get; set; }
        public Plugin.PluginLocation Location { get; set; }
        public string LocationElementLabel { get; set; }
        public string Content { get; set; }
        public int? Priority { get; set; }
        public bool InsertInAllPages { get; set; }
        public List<ShortcutPluginPageMappingJs> taggedPages { get; set; }
    }

    public class ShortcutPluginPageInfoJs
    {
        public Guid Id { get; set; }
        public string PageName { get; set; }
    }

    public class ShortcutPluginInfo
    {
        public List<ShortcutPluginMappingJs> ShortcutPluginMappings { get; set; }
        public List<ShortcutPluginPageInfoJs> AllPages { get; set; }
    }

    public class SetQuaratiaRpRoleResponse
    {
        public List<Guid> seatsAssignedUsers { get; set; }
    }

    /// <summary>
    /// Progress is a float. Its range is decided by whoever reports it.
    /// </summary>
    public class SetupProgressDetails
    {
        public float Progress { get; set; }
        public string Log { get; set; }
        public string Operation { get; set; }
    }


    #region Database Connection Class

    /// <summary>
    /// Port is nullable, so null means no port was given.
    /// </summary>
    public class DatabaseConnection
    {
        public string Dialect { get; set; }
        public string Database { get; set; }
        public string Hostname { get; set; }
        public int? Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    #region CloudSubscriptionInfo

    /// <summary>
    /// The seat counts and flags are plain values. Only IsActive holds logic.
    /// </summary>
    public class CloudSubscription
    {
        public Guid SubscriptionId { get; set; }
        public int RPPublisherUserCount { get; set; }
        public int CloudAuthorUserCount { get; set; }
        public DateTime ExpirationDateUtc { get; set; }
        public string OwnerEmail { get; set; }
        public CloudSubscriptionTerm Term { get; set; }
        public string ProductName { get; set; }
        public bool IsRenewing { get; set; }
        public bool IsLegacyAsecLicense { get; set; }
        public bool IsAdminManaged { get; set; }
        public int CancelingAuthorSeatCount { get; set; }
        public int CancelingPublisherSeatCount { get; set; }
        public bool? IsCanceled { get; set; }

        /// <summary>
        ///     A subscription is active if:
        ///     * the IsCanceled property is not set and the expiration date is after the current utc date.
        ///     * the IsCanceled property is set and IsCanceled is false.
        /// </summary>
        public bool IsActive()
        {
            // An explicit IsCanceled value decides the result alone and ignores the expiration
            // date: false means active even after expiry, and true means inactive even before it.
            if (IsCanceled.HasValue)
            {
                return !IsCanceled.Value;
            }

            // Only the UTC calendar dates are compared, and the comparison is strict. A
            // subscription expiring on day D is already inactive at any time on day D, and active
            // through day D-1.
            return ExpirationDateUtc.Date > DateTime.UtcNow.Date;
        }
    }
    /// <summary>
    /// Pairs a subscription with flags for whether it has expired and whether the caller owns it.
    /// </summary>
    public class CloudSubscriptionInfo
    {
        public CloudSubscription Subscription { get; set; }
        public bool IsExpired { get; set; }
        public bool IsOwner { get; set; }
    }

    public class OrganizationForPortal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public SubInstance.SubInstanceType Type { get; set; }
    }

    /// <summary>
    /// errorCode is nullable, so it can stay null on success.
    /// </summary>
    public class AssignSubscriptionResult
    {
        public bool success { get; set; }
        public string errorMessage { get; set; }
        public AssignSubscriptionError? errorCode { get; set; }
    }

    /// <summary>
    /// errorCode is nullable, so it can stay null on success.
    /// </summary>
    public class SetAdminManagementResult
    {
        public bool success { get; set; }
        public string errorMessage { get; set; }
        public SetAdminManagementError? errorCode { get; set; }
    }

    #endregion CloudSubscriptionInfo

    #endregion Database Connection Class

    public class BookmarkJs
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Term is a plain int here, while CloudSubscription uses a CloudSubscriptionTerm enum for its
    /// term.
    /// </summary>
    public class SubscriptionPurchaseInfo
    {
        public string CreditCardStub { get; set; }
        public int Term { get; set; }
        public DateTime ExpireDateUtc { get; set; }
        public OrgCoupon Coupon { get; set; }
        public List<CloudProduct> Products { get; set; }
    }

    #endregion Misc Models
}
