/*
 * Creates database connections for the configured dialect, taking the connection string from the
 * current config. Connect and ConnectWrite use the primary string. ConnectRead asks for the
 * read-only string only when config reports a read database.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using ValdeRo.Config;

namespace ValdeRo.Model.NH
{
    public class DbDapperBase : IDbDapper
    {
        public virtual IDbConnection Connect() => GetConnection(false);

        public virtual IDbConnection ConnectRead()
            => GetConnection(AxConfig.Current.HasReadDbDefined);

        public virtual IDbConnection ConnectWrite() => GetConnection(false);

        protected virtual IDbConnection GetConnection(bool readOnly)
        {
            var connectionString = AxConfig.Current.GetConnectionString(readOnly);
            // A null, empty or whitespace-only string fails here, before any driver object is
            // created.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new System.InvalidOperationException("Failed to create db connection: Connection string is empty");
            }

            var dialect = AxConfig.Current.Database.Dialect;
            // MySql maps to MySqlConnector and MsSql to SqlClient. Any other dialect value throws
            // NotSupportedException.
            return dialect switch
            {
                DbDialect.MySql => new MySqlConnection(connectionString),
                DbDialect.MsSql => new SqlConnection(connectionString),
                _ => throw new System.NotSupportedException($"Dialect {dialect} not supported")
            };
        }
    }
}
