namespace ValdeRo.Config;

/// <summary>
/// The SQL Database Engine targeted by the application.
/// </summary>
public enum DbDialect {
    /// <summary>
    /// Order matters if values are stored as numbers.
    /// </summary>
    MySql,
    SqlServer,
    // Other names callers use for the same two engines; MariaDB is served by the MySQL dialect.
    MySQL = MySql,
    MariaDB = MySql,
    MsSql = SqlServer
}
