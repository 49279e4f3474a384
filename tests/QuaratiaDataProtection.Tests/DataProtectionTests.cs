using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Quaratia.DataProtection;
using ValdeRo.Admin;
using ValdeRo.Config;
using Xunit;

namespace QuaratiaDataProtection.Tests
{
    public class DataProtectionTests
    {
        private const string DbName = "t_i5b_dataprotection";
        private static readonly string ConnectionString = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, DbName, "test", "test");

        public DataProtectionTests()
        {
            // A fresh database through DbManager's create path, key table included.
            var server = DbUtils.BuildConnectionString(DbDialect.MySql, "127.0.0.1", 3306, null, "test", "test");
            using (var c = new MySqlConnection(server))
            {
                c.Execute($"DROP DATABASE IF EXISTS {DbName}");
            }
            var manager = new DbManager { Dialect = DbDialect.MySql, UserConnectionString = server };
            manager.CreateDatabase(DbName).GetAwaiter().GetResult();
            manager.UserConnectionString = ConnectionString;
            manager.InitializeSchema().GetAwaiter().GetResult();
            AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DbDialect"] = "MySql",
                ["ConnectionStrings:ApplicationServices"] = ConnectionString,
            }).Build());
        }

        private static IServiceProvider NewApp()
        {
            var services = new ServiceCollection();
            services.AddQuaratiaDataProtection(isTestEnvironment: false);
            return services.BuildServiceProvider();
        }

        [Fact]
        public void LinkProtectedByOneInstanceIsReadByAnotherThroughKeysInTheDatabase()
        {
            var link = "{\"Action\":\"AcceptInvite\",\"Email\":\"a@example.com\"}";
            var token = DataProtectionHelpers.Protect(link, "Links", NewApp());

            using (var c = new MySqlConnection(ConnectionString))
            {
                Assert.Contains("<key ", c.ExecuteScalar<string>("select Xml from valdero_DataProtectionKey"));
            }
            // A second instance has no key in memory: it reads the ring from the table.
            var other = NewApp();
            Assert.Equal(link, DataProtectionHelpers.Unprotect(token, "Links", other));
            Assert.ThrowsAny<CryptographicException>(() => DataProtectionHelpers.Unprotect(token, "Other", other));
        }

        [Fact]
        public void TimeLimitedLinkIsReadUntilItExpires()
        {
            var app = NewApp();
            var token = DataProtectionHelpers.Protect("payload", "Links", TimeSpan.FromHours(1), app);
            Assert.Equal("payload", DataProtectionHelpers.UnprotectTimeLimited(token, "Links", app));
            Assert.ThrowsAny<CryptographicException>(() => DataProtectionHelpers.Unprotect(token, "Links", app));

            var expired = DataProtectionHelpers.Protect("payload", "Links", TimeSpan.FromSeconds(-1), app);
            Assert.ThrowsAny<CryptographicException>(() => DataProtectionHelpers.UnprotectTimeLimited(expired, "Links", app));
        }
    }
}
