using ValdeRo.Model.NH;

namespace ValdeRo.Shared.Models;

/// <summary>
/// Type is a plain int code with no enum behind it here.
/// </summary>
public class RedirectJs
{
    public Guid Id { get; set; }
    public int Type { get; set; }
    public string From { get; set; }
    public string To { get; set; }
}

/// <summary>
/// Class is getting use to store individual data object
/// </summary>
public class WorkspaceUserRowJs
{
    /// <summary>
    /// Workspace id
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Email address of an use, who is added to the workspace
    /// </summary>
    public string Email { get; set; }
    /// <summary>
    /// Stores the user created date
    /// </summary>
    public DateTime CreatedOn { get; set; }
    /// <summary>
    /// Default Access Level: Contributor = 2 OR Admin = 1
    /// </summary>
    public int Level { get; set; }
    /// <summary>
    /// Sent together with Level; it does not change the access level number.
    /// </summary>
    public bool ReviewOnly { get; set; }
}

public class AccountRowJs
{
    public Guid Id { get; set; }
    public string Email { get; set; }
    public string Nickname { get; set; }
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Code: 0 = No User, 1= Admin, 2 = contributor, 3 = Viewer
    /// </summary>
    public User.UserType Level { get; set; }
    public bool IsSaml { get; set; }
    public bool IsDeactivated { get; set; }
    public bool IsRpEnterprise { get; set; }
    public int TrialDaysLeft { get; set; }
    public bool IsValidatedRpEnterprise { get; set; }
    public User.UserQuaratiaRpRole QuaratiaRpRole { get; set; }
    public User.UserCloudRole CloudRole { get; set; }
    public bool IsCloudAuthorSeatAssigned { get; set; }
    public string?  ProfileImageUrl { get; set; }
    public DateTime? JoinedOn { get; set; }
    public Guid SubInstanceId { get; set; }
    public bool IsRpSeatExpired { get; set; }
    public bool IsCloudAuthorSeatExpired { get; set; }
}
