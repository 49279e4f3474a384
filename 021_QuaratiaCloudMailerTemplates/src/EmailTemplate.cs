/*
 * Lists the email templates as an enum whose members each carry an explicit number, so reordering
 * or inserting members never shifts an existing value. The numbering has gaps, and a cast from an
 * unassigned number such as 38 gives an unnamed value that Enum.IsDefined rejects.
 */
namespace Quaratia.Cloud.Mailer.Templates
{
    public enum EmailTemplate
    {
        WorkspaceInvitation = 1,
        QuaratiaAccountRemovedEmailNotification = 2,
        QuaratiaPasswordChangedNotification = 3,
        QuaratiaResetPassword = 4,
        /// <summary>
        /// The value jumps from 4 to 8 here, so 5 to 7 have no name and ToString on them returns
        /// just the digits.
        /// </summary>
        QuaratiaVerify = 8,
        Draft = 11,
        Notificationtemplate = 12,

        AddNewAccount = 27,
        CreateSubinstance = 28,
        QuaratiaSubinstancePasswordChangedNotification = 29,
        AdminPanelCreateSubinstance = 30,
        QuaratiaResetPasswordSubInstance = 31,

        MigrateWorkspaces_AccountsNeedActivation = 32,
        MigrateWorkspaces_PublicAccountCreated = 33,
        MigrateWorkspaces_WorkspacesMoved = 34,

        SettingsTestEmail = 35,
        WorkspaceInviteRequested = 36,
        WelcomeEmail = 37,
        /// <summary>
        /// No member holds 38, so 37 is followed directly by 39.
        /// </summary>
        ReportPrototype = 39,
        QuaratiaResetPasswordSaml = 40,
        OrganizationInvitation = 41,
        PrivateWorkspaceInviteRequested = 42,

        ProjectStatusChanged = 43,

        FreemiumLimitReached = 44,

    }
}
