/*
 * Builds one throwaway MySQL database that every test class in the "db" collection shares. The
 * constructor drops any leftover copy through a server-level connection and has DbManager create
 * the database. It then switches to a connection string that names the database and initializes
 * the schema, with each failed statement's message and SQL added to StatementErrors. Last, it
 * points the static AxConfig at the new database and opens the session factory the tests use. The
 * async DbManager calls are blocked on because a constructor cannot await.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using ValdeRo.Admin;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching.Services;
using Xunit;

namespace ValdeRoModelNH.DbTests
{
    /// <summary>
    /// A fresh database made by DbManager's create path on the MariaDB that .ci/services starts, with
    /// the configuration and session factory the programs use pointed at it; dropped at the end.
    /// </summary>
    public sealed class DatabaseFixture : IDisposable
    {
        /// <summary>
        /// The database is dropped both before creation and at disposal, so a run that stopped
        /// early leaves nothing that breaks the next one.
        /// </summary>
        public const string DbName = "t_model";
        public string ConnectionString { get; }
        public DbManager Manager { get; }
        public List<string> StatementErrors { get; } = new List<string>();
        public IDbSessionFactory Sessions { get; }

        public DatabaseFixture()
        {
            // No database name is given, because t_model may not exist yet when it is dropped and
            // created.
            var server = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, null, "test", "test");
            using (var conn = new MySqlConnection(server))
            {
                conn.Execute($"DROP DATABASE IF EXISTS {DbName}");
            }

            Manager = new DbManager { Dialect = DbDialect.MySql, UserConnectionString = server };
            // The handler is attached before creation, so it records errors from both the create
            // step and the schema step.
            Manager.StatementError += (_, e) => StatementErrors.Add($"{e.Exception.Message}: {e.Statement}");
            Manager.CreateDatabase(DbName).GetAwaiter().GetResult();
            ConnectionString = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, DbName, "test", "test");
            // The schema has to be applied inside the new database, so the connection string
            // changes first.
            Manager.UserConnectionString = ConnectionString;
            Manager.InitializeSchema().GetAwaiter().GetResult();

            // AxConfig is static, so these settings stay in effect for later tests until one of
            // them calls Init again.
            AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DbDialect"] = "MySql",
                ["ConnectionStrings:ApplicationServices"] = ConnectionString,
            }).Build());
            Sessions = new DbSessionFactory(new CacheUserService(null), new CacheSessionService(null));
        }

        /// <summary>
        /// The session factory is disposed before the database it connects to is dropped.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)Sessions).Dispose();
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Execute($"DROP DATABASE IF EXISTS {DbName}");
            }
        }
    }

    /// <summary>
    /// Every class marked [Collection("db")] gets this same fixture instance. It is created once
    /// before the first of those tests and disposed after the last one.
    /// </summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
