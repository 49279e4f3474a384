namespace zalledor.Authentication
{
  /// <summary>
  /// Enumeration of possible roles that a user can have in IdentityAdmin for applications such Connect 1
  /// </summary>
  public enum SubInstanceAuthRole
  {
    SuperAdmin = 1,
    Admin = 2,
    Author = 3,
    /// <summary>
    /// Values are explicit and skip 4. Changing a number changes what any stored value means.
    /// </summary>
    TechnicalAdmin = 5,
    BlockedForSubInstance = 6,

    /// <summary>
    /// Provisioned ad hoc to preserve permissions for invited users while leaving access to the underlying sub-instance to corporate administrators
    /// </summary>
    Guest = 7,
  }
}
