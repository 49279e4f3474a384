/*
 * Error codes exported to TypeScript and arranged in numbered bands: implicit values run from None
 * at 0 up to TeamProjectDowngraded at 50, and explicit values then open later bands at 60, 100,
 * 600, 700, 800, 810, 900 and 950.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsEnum]
public enum RpErrorTypes
{
    /// <summary>
    /// None is 0, the value an unset field of this enum holds.
    /// </summary>
    None,
    UnKnown,
    ValdeRoError,
    ValdeRoException,
    AuthenticationFailed,
    TokenExpired,
    LoginLockedOut,
    InReadonlyMode,
    NoPermissionToAccess,
    CreateShortCutParentDeleted,
    ShortcutNotExist,
    ShortcutHasNoRepository,
    ShortcutDeleted,
    CannotFindVersionFile,
    EntryForShortcutNotFound,
    CannotFindFileKeyFor,
    RepoTranTaken,
    LockFileFailed,
    UnlockFileFailed,
    CommitFailed,
    CommitFilesOutDated,
    FilesCheckedOutByOthers,
    FilesDeleted,
    HaveConflicts,
    ExportPathReadOnly,
    OpenFileReadOnly,
    ServerNoResponse,
    ConnectionErrorOffline,
    SVNCannotFindTeamDirectory,
    InvalidReturnValue,
    WorkingCopyLocked,
    TeamDirectoryNotFound,
    CleanUpBackUpFileNotCreated,
    CleanUpFileLocked,
    NotATeamProject,
    LocalFolderAccessError,
    AccountNotFound,
    ShortcutTypeMissMatch,
    ShortcutGenerationFailed,
    ShortcutStillGenerating,
    FileTooNew,
    EnterpriseRequired,
    CannotCreateUser,
    PreventNewUsers,
    UserPasswordTooShort,
    TrailingSpaceInPassword,
    EmptyPassword,
    EmailIsInvalid,
    EmailAlreadyInUse,
    SaveFromPreuploadFailed,
    /// <summary>
    /// TeamProjectDowngraded is 50, and 51 to 59 stay unused; inserting a member above it renumbers
    /// every member from that point down to here.
    /// </summary>
    TeamProjectDowngraded,
    InvalidPasswordComplexity = 60,
    /// <summary>
    /// Members without values count on from the previous one: InvalidUser is 61,
    /// PasswordForSuperAdmin 62, PasswordForOtherAdmins 63.
    /// </summary>
    InvalidUser,
    PasswordForSuperAdmin,
    PasswordForOtherAdmins,
    ShouldNotPublishToTeam = 100,
    SamlRedirectToIdp = 600,
    SamlUserMismatched = 601,
    SamlCannotResetPassword = 602,
    LdapRequiresClearPassword = 700,
    AseExpired = 800,
    NotUsingEnterprise = 810,
    /// <summary>
    /// Follows NotUsingEnterprise, so it is 811.
    /// </summary>
    SubInstanceLicenseAuditFailed,
    RedemptionKeyNotFound = 900,
    LicenseAuditFailed = 901,
    ClickthroughPublishRequiresLicense = 902,
    CloudAuthorRoleRequired = 903,
    CloudPlusRequired = 904,
    CloudAuthorSeatRequired = 905,
    FilesystemAccessError = 950,
    ViewOnlyFilesystem = 951,
    FilesystemNotSharedError = 952,
}
