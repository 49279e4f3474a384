namespace ValdeRo.Config;

/// <summary>
/// The Authentication Provider for the application.
/// </summary>
public enum AuthenticationProviderType {
    /// <summary>
    /// Using the built in Authentication - stored in the Auth Db either through SQL or NoSQL
    /// </summary>
    BuiltIn,

    /// <summary>
    /// Using Active Directory Authentication Provider.
    /// </summary>
    ActiveDirectory,

    /// <summary>
    /// Using the LDAP Authentication Provider.
    /// </summary>
    Ldap
}
