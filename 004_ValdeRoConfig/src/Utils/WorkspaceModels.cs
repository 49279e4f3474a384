/*
 * Holds plain data shapes for workspace and organization actions. DataModel<T> wraps any payload
 * class with the action, the user, the creation time and a DataActions value. The other classes
 * mark most properties required, so object initializers must set them.
 */
namespace ValdeRo.Config.Utils;

/// <summary>
/// The class constraint limits payloads to reference types such as the models below.
/// </summary>
public class DataModel<T>
    where T : class    {
    public Guid ActionId { get; set; }
    public Guid SubInstanceId { get; set; }
    public Guid UserId { get; set; }
    public DateTime CreatedOn { get; set; }
    public DataActions Action { get; set; }
    public T Data { get; set; }
}

public class UnsubscribeProjectModel
{
    public required string ShortcutName { get; set; }
    public required string ProjectName { get; set; }
}

public class JoinWorkspaceModel
{
    public required Guid WorkspaceId { get; set; }
    public required Guid UserId { get; set; }
}

public class RequestWorkspaceInviteModel
{
    public required Guid WorkspaceId { get; set; }
    public required Guid WorkspaceOwnerId { get; set; }
    public required string WorkspaceName { get; set; }
    /// <summary>
    /// Shortcut is the only optional text here and may stay null.
    /// </summary>
    public string? Shortcut { get; set; }
    public required string SenderEmail { get; set; }
    /// <summary>
    /// Defaults to false unless the sender sets it.
    /// </summary>
    public bool AlreadyInWorkspace { get; set; }
}

public class NewUserWorkspaceInviteLinkModel
{
    public required string userEmail { get; set; }
    public required Guid workspaceId { get; set; }
    public required string workspaceName { get; set; }
}

public class NewUserOrganizationInvitationLinkModel
{
    public required string userEmail { get; set; }
    public required Guid organizationId { get; set; }
}
