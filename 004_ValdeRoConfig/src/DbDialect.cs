namespace ValdeRo.Config;

/// <summary>
/// The SQL Database Engine targeted by the application.
/// </summary>
public enum DbDialect {
    /// <summary>
    /// Order matters if values are stored as numbers.
    /// </summary>
    MySql,
    SqlServer
}
