namespace ValdeRo.Config.Utils;

/// <summary>
/// The Users Data Actions
/// </summary>
public enum DataActions {
    /// <summary>
    /// Unsubscribes from the specified project.
    /// </summary>
    UnsubscribeProject,
    /// <summary>
    /// Appending keeps the numeric values of existing members stable.
    /// </summary>
    UnsubscribeAllProjects,
    ConfirmWorkspaceInvite,
    NewUserWorkspaceInvite,
    NewUserOrganizationInvitation,
    JoinWorkspace,
    RequestWorkspaceAccess
}
