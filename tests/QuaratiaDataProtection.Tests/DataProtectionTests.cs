using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Quaratia.DataProtection;
using ValdeRo.Config;
using Xunit;

namespace QuaratiaDataProtection.Tests
{
    public class DataProtectionTests
    {
        private const string Server = "Server=127.0.0.1;Port=3306;User ID=test;Password=test";
        private const string Database = "t_i5b_dataprotection";

        public DataProtectionTests()
        {
            using (var c = new MySqlConnection(Server))
            {
                c.Execute($"DROP DATABASE IF EXISTS {Database}; CREATE DATABASE {Database};");
                // The key table as the schema has it (Guids are BINARY(16): connections use OldGuids).
                c.Execute($@"USE {Database}; CREATE TABLE valdero_DataProtectionKey (`Identity` INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
                    `Id` BINARY(16) NOT NULL, `CreatedOn` DATETIME NOT NULL, `FriendlyName` VARCHAR(255) NULL, `Xml` LONGTEXT NULL);");
            }
            AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["DbDialect"] = "MySql",
                ["ConnectionStrings:ApplicationServices"] = $"{Server};Database={Database}",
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

            using (var c = new MySqlConnection($"{Server};Database={Database}"))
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
