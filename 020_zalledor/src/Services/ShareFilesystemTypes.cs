/*
 * Option and result types for filesystem share, create, move, delete and workspace-loading
 * operations, plus holders for per-user filesystem state and precomputed lookups. Every result
 * type derives from FilesystemActionResult, whose Success flag is the common check.
 * ShareFilesystemResult overrides that flag so nullable analysis knows two of its user lists are
 * set on success. UserFilesystemsState keeps a user's filesystems in four lists and turns some of
 * its flags into string variables.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared;
using ValdeRo.Shared.Models;
using System.Diagnostics.CodeAnalysis;

namespace zalledor.Services;

/// <summary>
/// Primary-constructor parameters only seed four properties; the init-only flags such as
/// IgnorePending must be set in an object initializer.
/// </summary>
public class ShareFilesystemOptions(
    bool viewerOnly = false,
    string inviteMessage = null,
    bool throwExceptionIfEmailFailed = true,
    bool assignSeats = false) {
    
    public bool ViewerOnly { get; set; } = viewerOnly;
    public string InviteMessage { get; set; } = inviteMessage;
    public bool IgnorePending { get; init; }
    public bool IgnoreAccepted { get; init; }
    public bool SkipOwner { get; set; }
    public bool SharedByMention { get; set; }
    public string MentionComment { get; set; }
    public bool ThrowExceptionIfEmailFailed { get; init; } = throwExceptionIfEmailFailed;
    public bool AssignSeats { get; init; } = assignSeats;
}

public class FilesystemActionResult {
    public virtual bool Success { get; init; }
    public string ErrorMessage { get; init; }

    /// <summary>
    /// Both properties build a new instance on every read, so callers never share or mutate one
    /// result object.
    /// </summary>
    public static FilesystemActionResult SuccessResult => new() { Success = true };
    public static FilesystemActionResult FailResult => new() { Success = false };
    public static FilesystemActionResult FailWithMessage(string message) => new() { Success = false, ErrorMessage = message };
}

public class MoveFilesystemItemsResult : FilesystemActionResult {
    public IEnumerable<FilesystemNode> FromFolders { get; init; } = [];
    public IEnumerable<FilesystemNode> FromFoldersParents { get; init; } = [];
    public FilesystemNode DestinationParent { get; init; }
    public Filesystem DestinationFilesystem { get; set; }
}

public class DeleteFilesystemItemsResult : FilesystemActionResult {
    public IEnumerable<FilesystemNode> DeletedNodes { get; init; } = [];
    public IEnumerable<FilesystemNode> FromFolders { get; init; } = [];
    public IEnumerable<FilesystemNode> FromFoldersParents { get; init; } = [];
}

public class ShareFilesystemResult : FilesystemActionResult {
    /// <summary>
    /// The attribute lets the compiler treat PendingInviteUsers and ImmediatelyJoinedUsers as
    /// non-null after a true Success check; InvitedGuests gets no such guarantee, and nothing here
    /// enforces the claim at runtime.
    /// </summary>
    [MemberNotNullWhen(true, nameof(PendingInviteUsers), nameof(ImmediatelyJoinedUsers))]
    public override bool Success => base.Success;
    public List<User> PendingInviteUsers { get; set; }
    public List<User> ImmediatelyJoinedUsers { get; set; }
    public List<User> InvitedGuests { get; set; }
}

public class CreateFilesystemOptions(
    bool viewerOnly = false,
    FilesystemDefaultMappingType defaultMappingType = FilesystemDefaultMappingType.None) {

    /// <summary>
    /// Private setters fix both values at construction.
    /// </summary>
    public bool ViewerOnly { get; private set; } = viewerOnly;
    public FilesystemDefaultMappingType DefaultMappingType { get; private set; } = defaultMappingType;
}

public class CreateFilesystemResult(
    Filesystem filesystem, 
    FilesystemNode fsFolder) : FilesystemActionResult {

    /// <summary>
    /// Private setters fix the filesystem and its folder at construction.
    /// </summary>
    public Filesystem Filesystem { get; private set; } = filesystem;
    public FilesystemNode FilesystemFolder { get; private set; } = fsFolder;
}

public class LoadWorkspacesOptions {
    public bool CalculateEntryCount { get; init; }
    public bool SkipCalculateFullFilesystemJs { get; init; }
    public bool IncludeFilesystemsToJoin { get; init; }
    public bool IncludeFilesystemsWhereUserAdmin { get; init; }
    public bool IncludeFilesystemsProperties { get; init; }
    public bool IncludeArchivedFilesystems { get; init; }
    public bool IncludeSharedAssetFilesystems { get; init; }
    public bool SkipInitializingUser { get; init; }
    public bool IncludeIcons { get; init; }
}

public class UserFilesystemsState 
{
    public IList<Filesystem> FilesystemsOwned { get; set; } = [];
    public IList<Filesystem> FilesystemsJoined { get; set; } = [];
    public IList<Filesystem> FilesystemsToJoin { get; set; } = [];
    public IList<Filesystem> FilesystemsWhereUserAdmin { get; set; } = [];

    /// <summary>
    /// Each read builds a new list from all four collections and drops repeats by IdObjectComparer,
    /// so a filesystem both owned and administered appears once.
    /// </summary>
    public List<Filesystem> AllFilesystems => FilesystemsOwned
        .Concat(FilesystemsJoined)
        .Concat(FilesystemsToJoin)
        .Concat(FilesystemsWhereUserAdmin)
        .Distinct(IdObjectComparer<Filesystem>.Instance)
        .ToList();

    /// <summary>
    /// -1 marks the count as not calculated; GetStateVars only emits it when it is zero or more.
    /// </summary>
    public int EntryCount { get; set; } = -1;

    public bool UnableToInitFsInReadOnlyMode { get; set; }

    public bool IsUserInitialized { get; set; }

    public bool ResetRootFolderId { get; set; }

    /// <summary>
    /// Returns a new dictionary with at most two entries. For example, EntryCount 5 with
    /// ResetRootFolderId true gives userEntryCount "5" and fsRootFolderId "0"; EntryCount -1 with
    /// the flag false gives an empty dictionary.
    /// </summary>
    public Dictionary<string, string> GetStateVars()
    {
        var vars = new Dictionary<string, string>();

        if (EntryCount >= 0)
            vars.Add("userEntryCount", EntryCount.ToString());

        if (ResetRootFolderId)
            vars.Add("fsRootFolderId", "0");

        return vars;
    }
}

public class FilesystemsPreCalculatedState() {
    public required ILookup<Guid, SharedFilesystemMapping> Invited { get; init; }
    public required ILookup<Guid, SharedFilesystemMapping> Shared { get; init; }
    public required ILookup<Guid, UserToSubInstance> UserToSubInstances { get; init; }
    public required Dictionary<Guid, SsoResponse> UserIdToSso { get; init; }

    /// <summary>
    /// The key selectors never run on empty sequences, so the lookups are built without touching
    /// Filesystem or SubInstance; reading any key from them returns an empty sequence rather than
    /// throwing.
    /// </summary>
    public static readonly FilesystemsPreCalculatedState Empty = new() {
        Invited = Enumerable.Empty<SharedFilesystemMapping>().ToLookup(x => x.Filesystem.Id),
        Shared = Enumerable.Empty<SharedFilesystemMapping>().ToLookup(x => x.Filesystem.Id),
        UserToSubInstances = Enumerable.Empty<UserToSubInstance>().ToLookup(x => x.SubInstance.Id),
        UserIdToSso = []
    };
}

public class GetUserPermissionsOptions {
    public required User CurrentUser { get; init; }
    public required User.UserType CurrentUserType { get; init; }
    public required User TargetUser { get; init; }
    public required User.UserType TargetUserType { get; init; }
    public SharedFilesystemMapping CurrentUserSharedFsMapping { get; init; }
    public SharedFilesystemMapping TargetUserSharedFsMapping { get; init; }
}
