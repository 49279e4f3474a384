/*
 * Adjusts connection strings and creates connections and commands for MySQL or SQL Server,
 * choosing the provider from a DbDialect. Connections and commands treat every dialect except
 * SqlServer as MySQL.
 */
using MySqlConnector;
using Microsoft.Data.SqlClient;
using System.Data;

namespace ValdeRo.Config.Utils;

public static class DbHelpers {
  public static string? NormalizeConnectionString(string? connectionString, DbDialect dialect) {
    // Null or empty strings are returned untouched.
    if (string.IsNullOrEmpty(connectionString)) {
      return connectionString;
    }
    System.Data.Common.DbConnectionStringBuilder connectionBuilder = dialect switch {
      DbDialect.MySql => new MySqlConnectionStringBuilder(connectionString),
      _ => new SqlConnectionStringBuilder(connectionString)
    };
    return NormalizeConnectionString(connectionBuilder, dialect);
  }

  public static string NormalizeConnectionString(System.Data.Common.DbConnectionStringBuilder connectionBuilder, DbDialect dialect) {
    // For MySQL, OldGuids makes MySqlConnector read BINARY(16) columns as Guid values.
    if (dialect == DbDialect.MySql) {
      ((MySqlConnectionStringBuilder)connectionBuilder).OldGuids = true;
    } else {
      var connectionString = connectionBuilder.ToString();
      // Encryption is turned off only for SqlServer, and only when the text contains neither
      // "Encrypt" nor "TrustServerCertificate" as a case-insensitive substring, so any explicit
      // setting is kept.
      if (!connectionString.Contains("Encrypt", StringComparison.OrdinalIgnoreCase)
          && !connectionString.Contains("TrustServerCertificate", StringComparison.OrdinalIgnoreCase)
          && dialect == DbDialect.SqlServer) {
        ((SqlConnectionStringBuilder)connectionBuilder).Encrypt = false;
      }
    }
    return connectionBuilder.ToString();
  }

  public static IDbConnection CreateDbConnection(string connectionString, DbDialect dialect) {
    if (dialect == DbDialect.SqlServer) {
      return new SqlConnection(connectionString);
    }
    return new MySqlConnection(connectionString);
  }

  public static IDbCommand CreateDbCommand(string sqlQuery, IDbConnection dbConnection, DbDialect dialect) {
    if (dialect == DbDialect.SqlServer) {
      // The connection must come from CreateDbConnection with the same dialect, or the cast throws
      // InvalidCastException.
      return new SqlCommand(sqlQuery, (SqlConnection)dbConnection);
    }
    return new MySqlCommand(sqlQuery, (MySqlConnection)dbConnection);
  }
}
