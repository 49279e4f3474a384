/*
 * Wraps a caller-supplied connection and command so that each execute call first opens the
 * connection if it is not open, then runs the command, directly for the sync forms and through
 * DbUtils for the async forms. Readers are limited to a single result set. The result-list methods
 * map each row onto a new object by matching column names to property names. The connection stays
 * open between calls and is released only by Dispose, which disposes the command before the
 * connection.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace ValdeRo.Admin
{
    /// <summary>
    /// Ease the implementation of executing Db commands
    /// </summary>
    public class CommandWrapper : IDisposable
    {
        /// <summary>
        /// Both properties must be set before any execute call or Dispose, because Dispose disposes
        /// both of them.
        /// </summary>
        public DbConnection Connection { get; set; }
        public DbCommand Command { get; set; }

        public void Dispose()
        {
            Command.Dispose();
            Connection.Dispose();
        }

        /// <summary>
        /// Opening only when the connection is not already open lets several commands run on one
        /// connection without reopening it.
        /// </summary>
        void OpenConnection()
        {
            if (Connection.State != ConnectionState.Open) Connection.Open();
        }

        async Task OpenConnectionAsync()
        {
            if (Connection.State != ConnectionState.Open)
                await DbUtils.RealOpenAsync(Connection);
        }

        public void ExecuteNonQuery()
        {
            OpenConnection();
            // The affected-row count is discarded here, while the async form returns it.
            Command.ExecuteNonQuery();
        }

        public async Task<int> ExecuteNonQueryAsync()
        {
            await OpenConnectionAsync();
            return await DbUtils.RealExecuteNonQueryAsync(Command);
        }

        public object ExecuteScalar()
        {
            OpenConnection();
            return Command.ExecuteScalar();
        }

        public async Task<object> ExecuteScalarAsync()
        {
            await OpenConnectionAsync();
            return await DbUtils.RealExecuteScalarAsync(Command);
        }

        public T ExecuteScalar<T>()
        {
            // The cast unboxes, so T must match the exact type the provider returns: a count boxed
            // as long fails for T int, and a null or DBNull result fails for a value type.
            return (T)this.ExecuteScalar();
        }

        public async Task<T> ExecuteScalarAsync<T>()
        {
            return (T)await this.ExecuteScalarAsync();
        }

        public DbDataReader ExecuteReader()
        {
            OpenConnection();
            // SingleResult tells the provider that only the first result set is wanted.
            return Command.ExecuteReader(CommandBehavior.SingleResult);
        }

        public async Task<DbDataReader> ExecuteReaderAsync()
        {
            await OpenConnectionAsync();
            return await DbUtils.RealExecuteReaderAsync(Command, CommandBehavior.SingleResult);
        }

        public async Task<int> ExecuteCountAsync()
        {
            using (var reader = await ExecuteReaderAsync())
            {
                // Only the first column of the first row is read.
                reader.Read();
                try
                {
                    return reader.GetInt32(0);
                }
                catch (System.InvalidCastException)
                {
                    // -1 signals that the provider could not give that column as an Int32.
                    return -1;
                }
            }
        }

        public List<T> ExecuteToResults<T>() where T : new()
        {
            using (var reader = ExecuteReader())
            {
                return GetResultList<T>(reader);
            }
        }

        public async Task<List<T>> ExecuteToResultsAsync<T>() where T : new()
        {
            using (var reader = await ExecuteReaderAsync())
            {
                return GetResultList<T>(reader);
            }
        }

        private static List<T> GetResultList<T>(DbDataReader reader) where T : new()
        {

            // Keys are lowercased property names, so matching is case-insensitive. Two properties
            // differing only by case would make ToDictionary throw.
            var lookup = typeof(T).GetProperties().ToDictionary(prop => prop.Name.ToLower());
            var properties = new PropertyInfo[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string fieldName = reader.GetName(i).ToLower();
                PropertyInfo property = lookup.GetValueOrDefault(fieldName);
                if (property != null)
                {
                    properties[i] = property;
                }
                else
                {
                    // The fallback drops underscores, so column hashed_password matches key
                    // hashedpassword, which is property HashedPassword.
                    property = lookup.GetValueOrDefault(fieldName.Replace("_", ""));
                    if (property != null)
                    {
                        properties[i] = property;
                    }
                }

            }

            var result = new List<T>();
            while (reader.Read())
            {
                var o = new T();
                result.Add(o);
                for (int i = 0; i < properties.Length; i++)
                {
                    // Columns with no matching property stay null in the array and are skipped.
                    // Each value goes through DbUtils.GetNullable before it is assigned.
                    properties[i]?.SetValue(o, DbUtils.GetNullable(reader[i]), null);
                }
            }

            return result;
        }


    }
}
