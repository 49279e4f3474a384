/*
 * Checks data protection: a token protected in one service provider is read by a second provider
 * through the key ring stored in the installation's MySQL table. A different purpose string cannot
 * read it, and time-limited tokens are read only until they expire.
 */
using System;
using System.Security.Cryptography;
using AxshareCleanup.Tests;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Quaratia.DataProtection;
using Xunit;

namespace QuaratiaDataProtection.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own installation, removed in
    /// `Dispose`.
    /// </summary>
    public sealed class DataProtectionTests : IDisposable
    {
        // A fresh database through DbManager's create path, key table included.
        private readonly Installation _Install = new Installation("t_dataprotection");

        public DataProtectionTests()
        {
            _Install.UseFromTests();
        }

        public void Dispose() => _Install.Dispose();

        /// <summary>
        /// Each call builds a separate provider with its own in-memory state, which lets a test act
        /// as two app instances.
        /// </summary>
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

            using (var c = new MySqlConnection(_Install.ConnectionString))
            {
                // After the first protect, the key ring's XML is in the key table.
                Assert.Contains("<key ", c.ExecuteScalar<string>("select Xml from valdero_DataProtectionKey"));
            }
            // A second instance has no key in memory: it reads the ring from the table.
            var other = NewApp();
            Assert.Equal(link, DataProtectionHelpers.Unprotect(token, "Links", other));
            // The same token under another purpose string fails to unprotect.
            Assert.ThrowsAny<CryptographicException>(() => DataProtectionHelpers.Unprotect(token, "Other", other));
        }

        [Fact]
        public void TimeLimitedLinkIsReadUntilItExpires()
        {
            var app = NewApp();
            var token = DataProtectionHelpers.Protect("payload", "Links", TimeSpan.FromHours(1), app);
            Assert.Equal("payload", DataProtectionHelpers.UnprotectTimeLimited(token, "Links", app));
            // A time-limited token is not readable through the plain `Unprotect`, even with the
            // same purpose.
            Assert.ThrowsAny<CryptographicException>(() => DataProtectionHelpers.Unprotect(token, "Links", app));

            // A negative lifetime produces a token that is already expired.
            var expired = DataProtectionHelpers.Protect("payload", "Links", TimeSpan.FromSeconds(-1), app);
            Assert.ThrowsAny<CryptographicException>(() => DataProtectionHelpers.UnprotectTimeLimited(expired, "Links", app));
        }
    }
}
