namespace zalledor.Authentication
{
  /// <summary>
  /// Values are implicit, counting from User = 0 to AuthenticateOnly = 7. Inserting or reordering
  /// members renumbers every later role wherever it is stored or compared.
  /// </summary>
  public enum AuthenticationRole
  {
    
    /// <summary>
    /// Individual user login
    /// </summary>
    User,
    
    /// <summary>
    /// End-user with access to application and no admin or profile settings
    /// </summary>
    Viewer,

    /// <summary>
    /// Single-use token with options to:
    /// - Login user to application with Viewer privileges
    /// - Perform app-auth API calls
    /// </summary>
    IdpAdmin,

    /// <summary>
    /// Single-use token that can only log in a filesystem request as Viewer
    /// Must be scrubbed after successful login to be used
    /// </summary>
    FilesystemViewer,

    /// <summary>
    /// This page has entered the SSO handshake and requires a Hablas query parameter for login
    /// </summary>
    Sso,

    /// <summary>
    /// This page has entered the SSO handshake and logged in a 2FA cached user via query parameter
    /// </summary>
    CachedSso,
    
    /// <summary>
    /// Accept a query param from an SSO handshake of any other validated user. Do not set cookies.
    /// </summary>
    LoggedInViewer,
    
    /// <summary>
    /// Does not require actual functional privileges outside of allowing the user to log in
    /// </summary>
    AuthenticateOnly
  }
}
