/*
 * Provides the database helpers shared by the admin code for SQL Server and MySQL. Connection
 * strings are parsed into host, port, database, user and password plus every remaining property,
 * then rebuilt for the chosen dialect, and extra properties are not allowed to override the
 * explicit settings. GetCommand rewrites @name placeholders to ?name for MySQL and creates a new
 * connection for each command. It binds each Params entry with a provider type chosen from the
 * value's runtime type and returns the command together with its connection in a CommandWrapper.
 * The Real*Async wrappers run MySQL calls as thread-pool tasks, and Security produces random
 * alphanumeric keys.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using NLog;

namespace ValdeRo.Admin
{
    /// <summary>
    /// Outcome of a database operation: Fail carries the exception and leaves Success false, while
    /// Ok sets Success and has no exception.
    /// </summary>
    public class DbOperationResult
    {
        public bool Success { get; set; }

        public Exception? OperationException { get; set; }

        public DbOperationResult()
        {

        }

        public static DbOperationResult Fail(Exception ex)
        {
            return new DbOperationResult
            {
                Success = false,
                OperationException = ex
            };
        }

        /// <summary>
        /// Ok is a property that creates a new instance on every read, so a caller that changes the
        /// returned object does not affect other callers.
        /// </summary>
        public static DbOperationResult Ok => new()
        {
            Success = true
        };

    }

    public static class DbUtils
    {
        /// <summary>
        /// Constructs connection string for relevant db dialect
        /// </summary>
        /// <param name="dialect"></param>
        /// <param name="hostname"></param>
        /// <param name="port"></param>
        /// <param name="db"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="extraProps"></param>
        /// <returns></returns>
        public static string BuildConnectionString(DbDialect dialect, string hostname, int? port = null, string? db = null, string? user = null, string? password = null,
            IEnumerable<KeyValuePair<string, string>>? extraProps = null)
        {
            DbConnectionStringBuilder connStrBuilder;
            // Any dialect other than MySql falls through to the SQL Server builder.
            if (dialect == DbDialect.MySql)
            {
                // UTF-8 and disabled XA transactions are always set for MySQL. The XA key is also
                // in forceUseProps below, so extra properties cannot switch it back on.
                var mySqlConnBuilder = new MySqlConnectionStringBuilder
                {
                    Server = hostname,
                    CharacterSet = "utf8",
                    UseXaTransactions = false
                };

                if (port.HasValue)
                    mySqlConnBuilder.Port = (uint)port.Value;

                if (db != null)
                    mySqlConnBuilder.Database = db;

                if (user != null)
                    mySqlConnBuilder.UserID = user;

                if (password != null)
                    mySqlConnBuilder.Password = password;

                connStrBuilder = mySqlConnBuilder;
            }
            else
            {
                // This branch never reads the port argument, so a port passed for SQL Server has
                // no effect on the result.
                var msSqlConnBuilder = new SqlConnectionStringBuilder() { DataSource = hostname };

                if (db != null)
                    msSqlConnBuilder.InitialCatalog = db;

                if (user != null)
                    msSqlConnBuilder.UserID = user;

                if (password != null)
                    msSqlConnBuilder.Password = password;

                connStrBuilder = msSqlConnBuilder;
            }

            //Parse extra properties and add to string
            if (extraProps != null)
            {
                //Guard against passing keys that override properties with specific parameters to this function
                //Duplicates can never override, those will always be used
                //For safety, also override any other conn props fed in
                var forceUseProps = new[] { "data source", "server", "initial catalog", "database", "use xa transactions" };
                // Keys reported by the builder, plus the fixed list, form the set that extras may
                // not touch. Matching is case-insensitive, so an extra "SERVER" is dropped just
                // like "server".
                var allKeys = new List<string>();
                foreach (var key in connStrBuilder.Keys)
                    allKeys.Add(key.ToString()!);

                var presetKeys = allKeys.Union(forceUseProps);
                foreach (var item in extraProps)
                {
                    if (!presetKeys.Any(x => x.Equals(item.Key, StringComparison.OrdinalIgnoreCase)))
                        connStrBuilder.Add(item.Key, item.Value);
                }
            }

            return DbHelpers.NormalizeConnectionString(connStrBuilder, dialect);
        }

        public static void ParseConnectionString(string conn, DbDialect dialect, out string hostname, out int? port, out string db, out string user, out string password,
            out Dictionary<string, string> dict)
        {
            // Both builders parse the string and enumerate as key/value pairs. The cast to the
            // non-generic IEnumerable only lets the conditional expression pick either builder
            // type.
            var connStrBuilder = dialect == DbDialect.MySql
                ? (System.Collections.IEnumerable)new MySqlConnectionStringBuilder(conn)
                : new SqlConnectionStringBuilder(conn);

            dict = new Dictionary<string, string>();
            var normalisedDict = new Dictionary<string, string>();
            // dict keeps the builder's own key casing so it can be passed back later as extra
            // properties. normalisedDict lowercases the keys so the lookups below do not depend on
            // how each builder spells them.
            foreach (KeyValuePair<string, object> item in connStrBuilder)
            {
                var strVal = item.Value.ToString()!;
                //Original case
                dict[item.Key] = strVal;
                //Lowercase
                normalisedDict[item.Key.ToLowerInvariant()] = strVal;
            }

            // Server takes precedence over Data Source, and Database over Initial Catalog,
            // covering the keys each dialect uses. A missing host or database becomes an empty
            // string. For example, "Data Source=db1;Initial Catalog=app" gives hostname "db1" and
            // db "app".
            hostname = normalisedDict.GetValueOrDefault("server") ?? normalisedDict.GetValueOrDefault("data source", "")!;
            // Port is null when the key is absent or its value is not an integer, because TryParse
            // then returns false.
            port = int.TryParse(normalisedDict.GetValueOrDefault("port"), out var parsedPort) ? parsedPort : null;
            db = normalisedDict.GetValueOrDefault("database") ?? normalisedDict.GetValueOrDefault("initial catalog", "")!;
            // User and password are read only from the exact "user id" and "password" keys. When
            // those keys are absent the result is an empty string, not null.
            user = normalisedDict.GetValueOrDefault("user id", "")!;
            password = normalisedDict.GetValueOrDefault("password", "")!;
        }

        /// <summary>
        /// Takes a connection string and inspects it and rebuilds it according to the db dialect,
        /// gets rid of any unnecessary properties not required for the db dialect.
        /// </summary>
        /// <param name="dialect"></param>
        /// <param name="rawConnectionString"></param>
        /// <returns></returns>
        public static string BuildUnifiedConnectionString(DbDialect dialect, string rawConnectionString)
        {
            // The parsed values turn missing entries into empty strings rather than null, so the
            // rebuild sets those properties explicitly to empty.
            ParseConnectionString(rawConnectionString, dialect, out var hostname, out var port, out var db, out var user, out var password, out var dict);

            // Passing dict as extras keeps every other property, except those whose keys clash
            // with the explicit or forced ones.
            return BuildConnectionString(dialect, hostname, port, db, user, password, extraProps: dict);
        }

        #region async wrappers

        /// <summary>
        /// If db connection is SqlConnection use that Open method or just fallback to regular method wrapped in a Task
        /// MySqlConnector's actual open method is sync.
        /// </summary>
        public static Task RealOpenAsync(this DbConnection c)
        {
            return c is SqlConnection ? c.OpenAsync() : Task.Factory.StartNew(c.Open);
        }

        public static Task<int> RealExecuteNonQueryAsync(this DbCommand cmd)
        {
            // Same split as RealOpenAsync: for a non-SqlCommand, the synchronous call runs inside
            // a StartNew task, so its exceptions surface when the returned task is awaited.
            return cmd is SqlCommand ? cmd.ExecuteNonQueryAsync() : Task.Factory.StartNew(cmd.ExecuteNonQuery);
        }

        public static Task<object?> RealExecuteScalarAsync(this DbCommand cmd)
        {
            return cmd is SqlCommand ? cmd.ExecuteScalarAsync() : Task<object?>.Factory.StartNew(cmd.ExecuteScalar);
        }

        public static Task<DbDataReader> RealExecuteReaderAsync(this DbCommand cmd, CommandBehavior? behavior = null)
        {
            // A null behavior selects the parameterless ExecuteReader overloads. Otherwise the
            // cast unwraps the nullable value for either branch.
            return behavior == null
                ? cmd is SqlCommand ? cmd.ExecuteReaderAsync() : Task<DbDataReader>.Factory.StartNew(cmd.ExecuteReader)
                : cmd is SqlCommand
                ? cmd.ExecuteReaderAsync((CommandBehavior)behavior)
                : Task<DbDataReader>.Factory.StartNew(() => cmd.ExecuteReader((CommandBehavior)behavior));
        }

        #endregion

        /// <summary>
        /// The connection is only constructed here, not opened. Any dialect other than MsSql gets a
        /// MySqlConnection.
        /// </summary>
        public static DbConnection Connect(DbDialect dialect, string connectionString) =>
            dialect == DbDialect.MsSql ? new SqlConnection(connectionString) : new MySqlConnection(connectionString);

        private static string ProcessCmdText(string text, DbDialect dialect)
        {
            if (dialect == DbDialect.MsSql)
                return text;

            // Example: "WHERE x = @date" becomes "WHERE x = ?date". ProcessParam must rename the
            // bound keys the same way so that placeholders and parameter names match.
            var regex = new Regex("@(?<param>[a-z1-9_]+)");
            return regex.Replace(text, x => "?" + x.Groups["param"].Value);
        }

        private static string ProcessParam(string key, DbDialect dialect)
        {
            // Replaces every "@" in the key, which matches the ?name placeholders produced by
            // ProcessCmdText.
            if (dialect != DbDialect.MsSql)
                return key.Replace("@", "?");

            return key;
        }

        public static Params GetArrayParams<T>(IEnumerable<T> arrayParamters, string parameterName)
        {
            var result = new Params(); 
            var paramList = arrayParamters as IList<T> ?? arrayParamters.ToList();
            for (int i = 0; i < paramList.Count(); i++)
            {
                result.Add($"{parameterName}{i}", paramList[i]);
            }
            return result;
        }


        /// <summary>
        /// Wraps a column name in a dialect specific way. Primarily used for things like audited tables (current__<tableName>).
        /// This should never be exposed to user input.
        /// </summary>
        /// <param name="columnName"></param>
        /// <param name="dialect"></param>
        /// <returns></returns>
        public static string EscapeColumnName(string columnName, DbDialect dialect)
        {
            // Backticks are used for any dialect other than MsSql and square brackets for SQL
            // Server. The name is inserted between them unchanged.
            return dialect != DbDialect.MsSql ? "`" + columnName + "`" : "[" + columnName + "]";
        }

        /// <summary>
        /// args defaults to an empty Params, so commands with no parameters need none. Each call
        /// creates a new connection object through Connect, and that connection is carried in the
        /// returned wrapper.
        /// </summary>
        public static CommandWrapper GetCommand(DbDialect dialect, string connectionString, string cmdText, Params? args = null, bool overrideSafetyChecks = false)
        {
            args ??= new Params();
            //For MySql use question marks instead of @
            var processedCmdText = ProcessCmdText(cmdText, dialect);

            //These follow the same pattern but we need better control over parameters and strong typing 

            //If MSSQL
            if (dialect == DbDialect.MsSql)
            {
                // The cast holds because Connect returns a SqlConnection for MsSql.
                var command = new SqlCommand(processedCmdText, (SqlConnection)Connect(dialect, connectionString));
                AddCommandParameters(dialect, command, args);
                return command.ToCommandWrapper();
            }

            //Otherwise MySql
            var mysqlcommand = new MySqlCommand(processedCmdText, (MySqlConnection)Connect(dialect, connectionString));
            AddCommandParameters(dialect, mysqlcommand, args);
            return mysqlcommand.ToCommandWrapper();

        }

        /// <summary>
        /// Null values are bound as DBNull through AddWithValue, so no type is inferred from them.
        /// Other values get an explicit provider type from GetSqlType or GetMySqlType. Those throw
        /// ArgumentException for any type outside byte[], string, int, bool, Guid and DateTime, so
        /// a long or decimal argument fails here.
        /// </summary>
        public static void AddCommandParameters(DbDialect dialect, DbCommand command, Params args)
        {
            if (dialect == DbDialect.MsSql)
            {
                foreach (var arg in args)
                {
                    //MSSQL has some strong typed params which we should use.
                    if (arg.Value == null)
                    {
                        ((SqlCommand)command).Parameters.AddWithValue(ProcessParam(arg.Key, dialect), DBNull.Value);
                    }
                    else
                    {
                        ((SqlParameter)((SqlCommand)command).Parameters.Add(ProcessParam(arg.Key, dialect), GetSqlType(arg.Value))).Value = arg.Value;
                    }
                }
            }
            else //this is mysql
            {
                foreach (var item in args)
                {
                    if(item.Value == null)
                    {
                        ((MySqlCommand)command).Parameters.AddWithValue(ProcessParam(item.Key, dialect), DBNull.Value);
                    }
                    else
                    {
                        ((MySqlParameter)((MySqlCommand)command).Parameters.Add(ProcessParam(item.Key, dialect), GetMySqlType(item.Value)))
                            .Value = item.Value;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Checks the same types in the same order as GetSqlType. Strings map to VarChar here,
        /// whereas SQL Server uses NVarChar.
        /// </summary>
        private static MySqlDbType GetMySqlType(object value)
        {
            if (value is byte[]) return MySqlDbType.Binary;
            if (value is string) return MySqlDbType.VarChar;
            if (value is int) return MySqlDbType.Int32;
            if (value is bool) return MySqlDbType.Bit;
            if (value is Guid) return MySqlDbType.Guid;
            if (value is DateTime) return MySqlDbType.DateTime;
            throw new ArgumentException("Unrecognized param type.", nameof(value));
        }

        private static SqlDbType GetSqlType(object value)
        {
            if (value is byte[]) return SqlDbType.Binary;
            if (value is string) return SqlDbType.NVarChar;
            if (value is int) return SqlDbType.Int;
            if (value is bool) return SqlDbType.Bit;
            if (value is Guid) return SqlDbType.UniqueIdentifier;
            if (value is DateTime) return SqlDbType.DateTime;
            throw new ArgumentException("Unrecognized param type.", nameof(value));
        }

        /// <summary>
        /// Keeps the connection that GetCommand created next to the command, so both can be reached
        /// from the wrapper.
        /// </summary>
        private static CommandWrapper ToCommandWrapper(this DbCommand cmd)
        {
            return new CommandWrapper() { Command = cmd, Connection = cmd.Connection };
        }


        /// <summary>
        /// Maps DBNull from a reader to null and passes any other value, including null, through
        /// unchanged.
        /// </summary>
        public static object? GetNullable(object? value)
        {
            return value is not DBNull ? value : null;
        }

        /// <summary>
        /// Unboxes directly to T, so the stored value must be exactly a boxed T or DBNull. For
        /// example, a boxed int read as long throws InvalidCastException.
        /// </summary>
        public static T? GetNullable<T>(object value) where T : struct
        {
            return value is not DBNull ? (T)value : null;
        }


    }

    /// <summary>
    /// A name-to-value map for GetCommand. Add overwrites an earlier value under the same name
    /// instead of throwing. Having Add together with IEnumerable enables the collection-initializer
    /// syntax used by callers.
    /// </summary>
    public class Params : IEnumerable<KeyValuePair<string, object?>>
    {
        Dictionary<string, object?> Args { get; } = new Dictionary<string, object?>();

        public void Add(string prop, object? value)
        {
            Args[prop] = value;
        }

        public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
        {
            return Args.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class Security
    {
        const string CHAR_LIST = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Each character is picked independently with RandomNumberGenerator.GetInt32, uniformly
        /// over the 62 characters of CHAR_LIST, so a key of length n has 62^n possible values. A
        /// length of zero or less returns an empty string because the loop never runs.
        /// </summary>
        public static string GetRandomKey(int length)
        {
            string randomString = "";
            var charArray = CHAR_LIST.ToCharArray();
            for (var i = 0; i < length; i++)
            {
                var ix = RandomNumberGenerator.GetInt32(charArray.Length);
                randomString += charArray[ix];
            }
            return randomString;
        }
    }
}
