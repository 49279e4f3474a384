namespace ValdeRo.Shared.Models;

public class UserShortcutPermissionsJs
{
    /// <summary>
    /// Returned by API to
    /// * indicate user is unproven AND legacy-site user without an account
    /// OR
    /// * indicate ordinary not-shared user
    /// OR
    /// * indicate user lacks delete publish version permission.
    /// </summary>
    public static UserShortcutPermissionsJs Forbidden()
    {
        // A new instance on every call, so callers may change FailedRequirements without affecting
        // other results.
        return new UserShortcutPermissionsJs
        {
            CanWrite = false,
            CanRead = false
        };
    }

    public required bool CanWrite { get; init; }

    public required bool CanRead { get; init; }

    /// <summary>
    /// Empty rather than null when nothing failed, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public string[] FailedRequirements { get; set; } = [];
}
