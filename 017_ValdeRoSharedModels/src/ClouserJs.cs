using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using ValdeRo.Model.NH;

namespace ValdeRo.Shared.Models;

/// <summary>
/// Response for a listing of workspaces, folders and shortcuts. Every collection is non-null after
/// either constructor, so clients can iterate without null checks.
/// </summary>
public class ListingJs
{
    public List<FilesystemJs>? Filesystems { get; set; }

    public List<FolderRowJs>? Folders { get; set; }

    public List<ShortcutJs>? Shortcuts { get; set; }
    public List<string>? DisplayOrder { get; set; }
    public Dictionary<string, string>? AdditionalVars { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public List<InvitationJs> Invitations { get; set; } = new();

    /// <summary>
    /// The parameterless constructor is the one a deserializer uses; it starts every collection
    /// empty rather than null.
    /// </summary>
    public ListingJs()
    {
        Filesystems = new List<FilesystemJs>();
        Folders = new List<FolderRowJs>();
        Shortcuts = new List<ShortcutJs>();
        DisplayOrder = new List<string>();
        AdditionalVars = new Dictionary<string, string>();
    }

    /// <summary>
    /// Passes null for folders, shortcuts and display order; the main constructor turns each into
    /// an empty list.
    /// </summary>
    public ListingJs(List<FilesystemJs> filesystems, Dictionary<string, string>? additionalVars = null)
        : this(filesystems, null, null, null, additionalVars)
    {
    }

    /// <summary>
    /// Any argument given as null becomes a new empty collection, so callers may pass null for
    /// parts they do not fill.
    /// </summary>
    public ListingJs(List<FilesystemJs> filesystems, List<FolderRowJs> folders, List<ShortcutJs> shortcuts,
        List<string> displayOrder, Dictionary<string, string>? additionalVars)
    {
        Filesystems = filesystems ?? new();
        Folders = folders ?? new();
        Shortcuts = shortcuts ?? new();
        DisplayOrder = displayOrder ?? new();
        AdditionalVars = additionalVars ?? new();
    }
}

/// <summary>
/// Describes one template entry. Shortcut and Name are required, so an object initializer that
/// omits them does not compile.
/// </summary>
public class TemplateInfoJs
{
    public required string Shortcut { get; set; }

    public FileType ShortcutType { get; set; }
    public required string Name { get; set; }
    
    public string? Description { get; set; }
    
    public IconData? IconData { get; set; }

    public bool IsPublic { get; set; }
}

/// <summary>
/// All three lists are required; send an empty list rather than leaving a category unset.
/// </summary>
public class PublicTemplatesListingJs
{
    public required List<TemplateInfoJs> Documents { get; set; }
    public required List<TemplateInfoJs> Whiteboards { get; set; }
    public required List<TemplateInfoJs> Community { get; set; }
}

/// <summary>
/// Pending invitation to a workspace. Owner2 and Sender carry the user details that Owner held as a
/// plain string.
/// </summary>
public class InvitationJs
{
    public Guid FilesystemId { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public string? Owner { get; set; }

    // Cloud 5.26 SSO
    // We need this, otherwise the mobile app will fail to deserialize the response
    public SsoResponse? Owner2 { get; set; }
    public SsoResponse? Sender { get; set; }
    public string FilesystemName { get; set; }
    public string? Message { get; set; }
    public DateTime CreatedOn { get; set; }
    public Guid SubInstanceId { get; set; }
    public bool IsArchived { get; set; }
}

/// <summary>
/// Workspace row sent to clients. The obsolete members stay on the wire because older mobile
/// clients still deserialize them.
/// </summary>
public class FilesystemJs
{
    public string DisplayName { get; set; }
    public bool IsDefaultFs { get; set; }

    public Guid FilesystemId { get; set; }

    public bool IsOwner { get; set; }
    public Guid OwnerId { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public string? Owner { get; set; }

    /// <summary>
    /// This property must only be serialized in the API, but not in the code outside the API!
    /// (The code accesses the IdField, so serializing of SSO would result in DB-calls. Because Entity is a proxy class.)
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public SsoResponse? OwnerSso { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public List<string>? InvitedUsers { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public List<string>? SharedUsers { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public List<SharedFilesystemMappingJs>? InvitedUsers2 { get; set; }

    /// <summary>
    /// For compatibility with axshare mobile app.
    /// It deserializes these properties, but didn't use the values.
    /// </summary>
    [Obsolete(
        "For compatibility with axshare mobile app. It deserializes these properties, but didn't use the values.")]
    public List<SharedFilesystemMappingJs>? SharedUsers2 { get; set; }

    public bool ViewerFs { get; set; }

    public bool HttpsOnly { get; set; }

    public bool UserViewOnly { get; set; }

    public DateTime CreatedOn { get; set; }

    public bool IsArchived { get; set; }

    public bool IsFavorite { get; set; }
    public Guid SubInstanceId { get; set; }
    public FilesystemDefaultMappingType DefaultMappingType { get; set; }
    public FilesystemType FilesystemType { get; set; }
    public string OrganizationName { get; set; }
    /// <summary>
    /// Nullable; it is left unset where joinability is not relevant to the response.
    /// </summary>
    public bool? IsFilesystemToJoin { get; set; }

    public string? Shortcut { get; set; }

    public IconData? IconData { get; set; }

    /// <summary>
    /// For compatibility with Cloud version 5.39 and not break old web/app clients.
    /// It deserializes NotificationState, but doesn't use the values.
    /// </summary>
    [Obsolete("Replaced by /fs/getUserWorkspacesNotificationState")]
    public FilesystemNotificationStateJs? NotificationState { get; set; }

    /// <summary>
    /// Only IsFavorite is copied. A null argument leaves the object unchanged, and a null
    /// IsFavorite becomes false.
    /// </summary>
    public void LoadFromUserProperties(UserFilesystemProperty userProperties)
    {
        if (userProperties == null) return;

        IsFavorite = userProperties.IsFavorite ?? false;
    }
}

public class FilesystemNotificationStateJs
{
    public Guid FilesystemId { get; set; }
    public bool HasNewComments { get; set; }

    /// <summary>
    /// Count of new issues (Used for the count badge on Cloud filesystem members icon)
    /// </summary>
    public int UnreadMentionsCount { get; set; }
}

/// <summary>
/// Property names are lower camel case so that the serialized names match what clients already
/// read.
/// </summary>
public class SharedFilesystemMappingJs
{
    public SsoResponse? user { get; set; }
    public bool isViewer { get; set; }

    public bool? isAdmin { get; set; }

    /// <summary>
    /// Used to distinguish users that are pending to be shared
    /// </summary>
    public Guid? filesystemId { get; set; }

    public SharedFilesystemMappingJs()
    {
    }

    /// <summary>
    /// Without an sso map a fresh response is built from the mapping, with profile included and
    /// subinstance info left out. With a map, the user must be a key, or the indexer throws
    /// KeyNotFoundException. Either way userType is then set from userToSubInstance.
    /// </summary>
    public SharedFilesystemMappingJs(SharedFilesystemMapping mapping,
        UserToSubInstance userToSubInstance,
        Dictionary<Guid, SsoResponse>? sso = null)
    {
        user = sso == null
            ? new(mapping.User, mapping.Filesystem.SubInstanceId, new(true, false))
            : sso[mapping.User.Id];
        isViewer = mapping.Viewer;
        filesystemId = mapping.Filesystem.Id;
        SetUserType(userToSubInstance);
    }

    /// <summary>
    /// Builds the user without profile or subinstance info, and leaves userType unset.
    /// </summary>
    public SharedFilesystemMappingJs(SharedFilesystemMapping mapping)
    {
        user = new(mapping.User, mapping.Filesystem.SubInstanceId, new(false, false));
        isViewer = mapping.Viewer;
        filesystemId = mapping.Filesystem.Id;
    }

    private void SetUserType(UserToSubInstance userToSubInstance)
    {
        // Stores the enum as its integer value, so renumbering UserType changes what clients
        // receive.
        user.userType = (int)userToSubInstance.Type;
    }
}

/// <summary>
/// NotificationState and ModifiedOn are not created here and are null until the caller assigns
/// them.
/// </summary>
public class FolderRowJs
{
    public Guid FolderId { get; set; }

    public string FolderName { get; set; }

    public DateTime CreatedOn { get; set; }

    public FolderNotificationStateJs NotificationState { get; set; }

    public FolderModifiedOnJs ModifiedOn { get; set; }

    public bool HasChildren { get; set; }
    public Guid SubInstanceId { get; set; }
    public Guid FilesystemId { get; set; }
}

public class FolderModifiedOnJs
{
    public DateTime Value { get; set; }

    public string? Shortcut { get; set; }

    public string? Username { get; set; }
}

public class FolderNotificationStateJs
{
    public bool HasNewComments { get; set; }

    /// <summary>
    /// Count of new issues (Used for the count badge on Cloud filesystem members icon)
    /// </summary>
    public int TotalCommentsCount { get; set; }

    /// <summary>
    /// Count of new issues (Used for the count badge on Cloud project mode - shortcuts)
    /// </summary>
    public int NewCommentsCount { get; set; }

    /// <summary>
    /// Used instead of Folder.TargetShortcut, because for the "Most Recent" folder we cannot pass the Folder notification state instance here, only for FolderRowJs rows.
    /// </summary>
    public string NewCommentShortcut { get; set; }

    /// <summary>
    /// Used instead of Folder.TargetShortcut, because for the "Most Recent" folder we cannot pass the Folder notification state instance here, only for FolderRowJs rows.
    /// </summary>
    public bool NewCommentShortcutFeedbackEnabled { get; set; }

    /// <summary>
    /// Count of new issues (Used for Cloud project mode - sitemap and 'the recents' - member icon at the top left of sitemap folders and 'recents' tree rows)
    /// </summary>
    public Dictionary<string, int> UnreadMentionsCount { get; set; }

    /// <summary>
    /// The mention counts start empty, so a folder with no mentions serializes an empty map rather
    /// than null.
    /// </summary>
    public FolderNotificationStateJs()
    {
        UnreadMentionsCount = new Dictionary<string, int>();
    }
}

/// <summary>
/// Publish state of a shortcut used as a template.
/// </summary>
public class TemplateJs
{
    public bool Published { get; set; }
    public string? PublishUser { get; set; }
    public DateTime? PublishDate { get; set; }

    /// <summary>
    /// Make sure that this property isn't serialized into the user response on the Cloud API!
    /// This property is only used when we create the "_tpl_{guid}" sandbox project to ignore.
    /// </summary>
    public FilesystemType FilesystemType { get; set; }

}

public class ShortcutJs
{
    public string? PrototypeUrl { get; set; }
    public bool CustomDomain { get; set; }
    public string Shortcut { get; set; }
    public string Name { get; set; }
    public bool AutoName { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime? ModifiedOn { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTime? DeletedOn { get; set; }
    public bool HasPassword { get; set; }
    public bool FeedbackEnabled { get; set; }
    public bool IsUserOnly { get; set; }
    public string? ShortcutState { get; set; }
    public Guid? TargetPrototypeId { get; set; }
    public string? TargetPrototypeFileName { get; set; }
    public DateTime? TargetPrototypeCreatedOn { get; set; }
    public DateTime? TargetPrototypeGenerationFailedTimestamp { get; set; }
    public DateTime? TargetPrototypeGenerationTimestamp { get; set; }
    public bool? Regenerating { get; set; }
    public bool InFsViewerFolder { get; set; }
    public int? ResourceDirVersion { get; set; }
    public bool IsTeamProject { get; set; }
    public bool IsExpoProject { get; set; }
    public FileType ShortcutType { get; set; }
    public bool IsUserOnlyWorkspace { get; set; }
    public string? WorkspaceName { get; set; }
    public int FailedPagesCount { get; set; }
    public bool AllowOndemand { get; set; }
    public bool OnDemandEnabled { get; set; }
    public int GenType { get; set; }
    public string? AccessCode { get; set; }
    public ShortcutNotificationStateJs? NotificationState { get; set; }
    public bool HasChildren { get; set; }
    public Guid Status { get; set; }
    public ShortcutLinkAccess LinkAccess { get; set; }
    public Guid? Assignee { get; set; }
    public IconData? IconData { get; set; }
    public Guid FilesystemId { get; set; }
    public Guid SubInstanceId { get; set; }
    public TemplateJs? Template { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Name and Type are required. The access level and roles describe the user making the request, not
/// the organization.
/// </summary>
public class OrganizationJs
{
    public Guid Id { get; set; }
    public required string Name { get; set; }
    public bool IsSubscribed { get; set; }
    public required SubInstance.SubInstanceType Type { get; set; }
    public User.UserType CurrentUserAccessLevel { get; set; }
    public User.UserCloudRole CurrentUserCloudRole { get; set; }
    public User.UserQuaratiaRpRole CurrentUserQuaratiaRpRole { get; set; }
    public bool CurrentUserHasCloudSeatAssigned { get; set; }
    public IconData? IconData { get; set; }
    public string Shortcut { get; set; }
}

public class OrganizationSubscriptionsInfo
{
    public OrganizationJs? Organization { get; set; }
    public bool HasCloudSubscriptions { get; set; }
}

public class ShortcutStatusJs
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public int SortOrder { get; set; }
    public string TextColor { get; set; }
    public string BackgroundColor { get; set; }
}

/// <summary>
/// For compatibility with the axshare app.
/// We also need to create the filesystem because the app places it at the top of the left sidebar and opens the new one in the center
/// when creating new workspaces after an organization creation.
/// </summary>
public class CreateOrganizationResponse
{
    public OrganizationJs? Organization { get; set; }
    public Guid FilesystemId { get; set; }
}

/// <summary>
/// Adds the workspace tree under the organization for the create-project picker.
/// </summary>
public class OrganizationWithTreeNodesJs : OrganizationJs
{
    public TreeNodeWorkspaceJs? Workspaces { get; set; }
}

/// <summary>
/// One member row with flags the client uses to enable or disable remove and permission controls.
/// </summary>
public class WorkspaceUserPermissions
{
    public SsoResponse User { get; set; }

    public WorkspacePermissionType Permission { get; set; }
    public bool IsOwner { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsInvitationPending { get; set; }
    public bool CanBeRemoved { get; set; }
    public bool CanChangePermission { get; set; }
}

public class WorkspaceOrganizationPermissions
{
    public OrganizationJs Organization { get; set; }

    public FilesystemDefaultMappingType DefaultMappingType { get; set; }
    public bool CanMappingTypeBeChanged { get; set; }
    public bool AllowGuestCreation { get; set; }
}

public class WorkspaceSecurityJs
{
    public List<WorkspaceUserPermissions> Members { get; set; }
    public WorkspaceOrganizationPermissions OrganizationPermissions { get; set; }
}

/// <summary>
/// Source tree for choosing where to create a project, split between workspaces the user is in and
/// ones they can join.
/// </summary>
public class CreateProjectTreeJs
{
    public TreeNodeJs? PrivateWorkspace { get; set; } // null = not found / no permissions i.e. an organization admin
    public List<OrganizationWithTreeNodesJs>? WorkspacesInOrganization { get; set; }
    public List<OrganizationWithTreeNodesJs>? WorkspacesToJoinInOrganization { get; set; }
}
