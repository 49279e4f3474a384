/*
 * Three test classes and one fixture cover setup beyond first start: upgrading an outdated
 * database, the setup page's database helpers, and the licence and status endpoints.
 * OutdatedSchemaZalledorServer prepares its database before the server starts. It runs the server
 * assembly twice as a command-line tool, rewrites the result with raw SQL, and only then calls the
 * base InitializeAsync, so the server first meets the old schema. DatabaseUpgradeTests drives that
 * server through setup/UpgradeDatabase and setup/SaveSettings. SetupDatabaseToolsTests uses an
 * unconfigured fixture, and it drops any database user it creates in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MySqlConnector;
using ValdeRo.Model.NH;
using Xunit;

namespace zalledor.Tests
{
    /// <summary>
    /// A database as an older release left it: made by the server's own --configuredb/--resetpassword tool, then set
    /// back to schema 1.0.0.54 (no FilesystemNode tree; a workspace kept as FilesystemFolder rows). The server starts
    /// on it (connection string on the command line) and so opens in its database-upgrade mode.
    /// </summary>
    public class OutdatedSchemaZalledorServer : ZalledorServer, IAsyncLifetime
    {
        /// <summary>
        /// Fixed id of the workspace the seed SQL inserts; the upgrade test opens the same
        /// filesystemId afterwards, so both uses must keep this value.
        /// </summary>
        public const string OldWorkspaceId = "6c1b2a3d-0000-4000-8000-000000000001";

        protected override bool RunsFirstSetup => false;

        /// <summary>
        /// Dialect and connection string are passed as configuration arguments, so the server
        /// starts bound to the database that the tool runs in InitializeAsync have prepared.
        /// </summary>
        protected override IEnumerable<string> ExtraArguments => new[] { "--DbDialect=MySql", "--ConnectionStrings:ApplicationServices=" + DbConnectionString };

        async Task IAsyncLifetime.InitializeAsync()
        {
            // Connection arguments shared by both tool runs; DbPort is converted to text because
            // ArgumentList holds strings.
            var db = new[] { "--dialect", "MySql", "--server", DbHost, "--port", DbPort.ToString(), "--dbname", DbName, "--user", DbUser, "--password", DbPassword };
            // Order matters: --configuredb must build the schema before --resetpassword can set
            // the admin password in it. Each call throws if its success text is missing from the
            // output.
            await RunTool(new[] { "--configuredb" }.Concat(db), "The database was successfully configured.");
            await RunTool(new[] { "--resetpassword", AdminPassword }.Concat(db), "The password was successfully applied");

            // The using block closes this connection before InitializeAsync starts the server, so
            // the altered schema is fully written first.
            await using (var connection = new MySqlConnection(DbConnectionString))
            {
                await connection.OpenAsync();
                // One batch drops the node table, sets the stored schema version back, and inserts
                // a workspace with a "/" folder row and a "/Designs/" folder row in the old
                // layout; the upgrade test later expects Designs as the root's only folder.
                using var command = new MySqlCommand(@"
DROP TABLE valdero_FilesystemNode;
UPDATE valdero_OnPremSetting SET SettingValue = '1.0.0.54' WHERE SettingKey = 'SchemaVersion';
INSERT INTO valdero_Filesystem (Id, UserId, Name, Type, SubInstanceId)
  VALUES (Guid2Bin(@fs), Guid2Bin('E47B7BBF-1076-488D-8660-44E9916730B1'), 'Old Workspace', 0, Guid2Bin('00DE3840-A431-482E-BEF4-573E2F1297D6'));
INSERT INTO valdero_FilesystemFolder (Id, FilesystemId, Path)
  VALUES (Guid2Bin(UUID()), Guid2Bin(@fs), '/'), (Guid2Bin(UUID()), Guid2Bin(@fs), '/Designs/');", connection);
                // @fs appears in both inserts, which ties both folder rows to the same filesystem
                // id.
                command.Parameters.AddWithValue("@fs", OldWorkspaceId);
                await command.ExecuteNonQueryAsync();
            }
            // The base start-up runs last, once the database holds the old schema.
            await InitializeAsync();
        }

        /// <summary>
        /// Runs the server assembly in a separate dotnet process with the given arguments. If the
        /// expected text is not found in the combined output, it throws InvalidOperationException
        /// carrying that whole output.
        /// </summary>
        private static async Task RunTool(IEnumerable<string> args, string expected)
        {
            // Uses the host named by DOTNET_HOST_PATH when the variable is set, otherwise "dotnet"
            // resolved from PATH.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false,
            };
            // The first argument is the server assembly's file path, so the host runs that
            // assembly with the remaining arguments.
            start.ArgumentList.Add(typeof(zalledor.Core.Program).Assembly.Location);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            // Closing stdin at once means a tool that reads input gets end-of-stream instead of
            // waiting.
            process.StandardInput.Close();
            // Stdout is read to its end, then stderr, and both are searched together for the
            // expected text.
            var output = await process.StandardOutput.ReadToEndAsync() + await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // Only the output text decides success; the process exit code is not inspected.
            if (!output.Contains(expected))
            {
                throw new InvalidOperationException(output);
            }
        }
    }

    // An older schema is upgraded through setup/UpgradeDatabase (1-0-0-55.sql and the workspace
    // folder -> node conversion), then setup/SaveSettings reopens the server.
    public class DatabaseUpgradeTests : IClassFixture<OutdatedSchemaZalledorServer>
    {
        private readonly OutdatedSchemaZalledorServer _Server;

        public DatabaseUpgradeTests(OutdatedSchemaZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task OlderSchemaIsUpgradedThroughSetup()
        {
            using var client = _Server.CreateClient();
            // On the old schema, GetConfig reports that an upgrade is needed, and app pages
            // redirect until setup has finished.
            Assert.True((await ZalledorServer.GetJsonAsync(client, "user/GetConfig")).Value<bool>("NeedsDbUpgrade"));
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("fs/GetUserWorkspaces")).StatusCode);

            // Only user and password come from the form: host and database are the configured ones.
            var refused = await ZalledorServer.PostAsync(client, "setup/UpgradeDatabase", new[] { ("User", "test"), ("Password", "wrong") });
            Assert.Contains("Access denied", refused.Value<string>("message"));
            // With valid credentials the upgrade runs; a Progress of 1.0 from GetProgressDetails
            // shows it finished before SaveSettings is called.
            await ZalledorServer.ExpectSuccess(client, "setup/UpgradeDatabase", new[] { ("User", "test"), ("Password", "test") });
            var progress = await ZalledorServer.GetJsonAsync(client, "setup/GetProgressDetails");
            Assert.Equal(1.0, progress["data"].Value<double>("Progress"));
            await ZalledorServer.ExpectSuccess(client, "setup/SaveSettings", new[] { ("User", "test"), ("Password", "test") });

            // After SaveSettings the upgrade flag is cleared. The admin can then sign in with the
            // password the tool set and open the migrated workspace.
            Assert.False((await ZalledorServer.GetJsonAsync(client, "user/GetConfig")).Value<bool>("NeedsDbUpgrade"));
            using var admin = await _Server.LoginAsync("admin", ZalledorServer.AdminPassword);
            var contents = await ZalledorServer.GetJsonAsync(admin, "fs/GetFilesystemRootFolderContents?filesystemId=" + OutdatedSchemaZalledorServer.OldWorkspaceId);
            Assert.Equal("Old Workspace", contents["data"]["FilesystemInfo"].Value<string>("DisplayName"));
            // Single requires exactly one folder under the root, and it must be the seeded
            // "/Designs/" row, now named Designs.
            Assert.Equal("Designs", contents["data"]["Listing"]["Folders"].Single().Value<string>("FolderName"));
        }
    }

    // The setup page's database tools before setup: list databases, refuse a name in use, make a
    // least-privileged database user.
    public class SetupDatabaseToolsTests : IClassFixture<UnconfiguredZalledorServer>
    {
        private readonly UnconfiguredZalledorServer _Server;

        public SetupDatabaseToolsTests(UnconfiguredZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ListDatabasesRefuseNameInUseAndCreateDbUser()
        {
            using var client = _Server.CreateClient();
            // CreateDatabase must succeed first, so that ListDatabases has this test's database to
            // return.
            await ZalledorServer.ExpectSuccess(client, "setup/CreateDatabase", ZalledorServer.DbForm(_Server.DbName));
            // ListDatabases is a GET, so the same form fields are joined into name=value pairs
            // with "&" and no URL escaping.
            var query = string.Join("&", ZalledorServer.DbForm().Select(f => f.Item1 + "=" + f.Item2));
            var list = await ZalledorServer.GetJsonAsync(client, "setup/ListDatabases?" + query);
            Assert.Contains(_Server.DbName, list["data"].Values<string>());
            // System schemas such as mysql must not appear in the list.
            Assert.DoesNotContain("mysql", list["data"].Values<string>());

            // The upper-cased name must still be refused, so the in-use check ignores case.
            var again = await ZalledorServer.PostAsync(client, "setup/CreateDatabase", ZalledorServer.DbForm(_Server.DbName.ToUpperInvariant()));
            Assert.Contains("another database with this name already exists", again.Value<string>("message"));

            // A 13-character account name: "zs_" plus the first 10 hex digits of a new GUID, which
            // keeps it distinct across runs.
            var user = "zs_" + Guid.NewGuid().ToString("N").Substring(0, 10);
            // The response's data field holds the generated password, which is used below to
            // connect as the new user.
            var created = await ZalledorServer.ExpectSuccess(client, "setup/CreateDbUser", ZalledorServer.DbForm(_Server.DbName).Append(("newUser", user)));
            try
            {
                await using var connection = new MySqlConnection($"Server={ZalledorServer.DbHost};User ID={user};Password={created.Value<string>("data")};Database={_Server.DbName}");
                await connection.OpenAsync();
                // The new user can read the admin row that setup created, but DROP TABLE must
                // throw MySqlException; together these show read access without schema rights.
                using var read = new MySqlCommand("SELECT Email FROM valdero_User", connection);
                Assert.Equal("admin", await read.ExecuteScalarAsync());
                using var drop = new MySqlCommand("DROP TABLE valdero_User", connection);
                await Assert.ThrowsAsync<MySqlException>(() => drop.ExecuteNonQueryAsync());
            }
            finally
            {
                // The finally block runs even when an assertion fails, and it drops the account
                // with root credentials. IF EXISTS keeps the cleanup from failing when
                // CreateDbUser made no user.
                await using var root = new MySqlConnection($"Server={ZalledorServer.DbHost};User ID={ZalledorServer.DbUser};Password={ZalledorServer.DbPassword}");
                await root.OpenAsync();
                using var dropUser = new MySqlCommand($"DROP USER IF EXISTS `{user}`", root);
                await dropUser.ExecuteNonQueryAsync();
            }
        }
    }

    // Licence entry with no key or a refused one (the check stays in force: trial days, no
    // publisher seats), and the status pages.
    public class LicenceAndStatusTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public LicenceAndStatusTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task WithoutAValidKeyLicenceEntryIsRefusedAndUsersStayOnTrialWithoutSeats()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // With no stored key, GetLicenseKey reports the decrypt error; its wording ends in
            // "valid", while SetLicenseKey's ends in "correct".
            var noKey = await ZalledorServer.GetJsonAsync(admin, "setup/GetLicenseKey");
            Assert.Equal("Error encountered while decrypting license key, please make sure it is valid.", noKey.Value<string>("message"));

            var notAKey = await ZalledorServer.PostAsync(admin, "setup/SetLicenseKey", new[] { ("licenseKey", "not a key") });
            Assert.Equal("Error encountered while decrypting license key, please make sure it is correct.", notAKey.Value<string>("message"));
            // Well-formed, but its signature does not verify against the product's public key.
            var refused = await ZalledorServer.PostAsync(admin, "setup/SetLicenseKey", new[] { ("licenseKey", Convert.ToBase64String(new byte[192])) });
            Assert.False(refused.Value<bool>("success"));
            Assert.Equal("Invalid license key entered.", refused.Value<string>("message"));
            // The refused key is not kept: GetLicenseKey still fails afterwards.
            Assert.False((await ZalledorServer.GetJsonAsync(admin, "setup/GetLicenseKey")).Value<bool>("success"));

            // A publisher asked for with a seat gets none: the organization has zero seats and the user an RP trial.
            await ZalledorServer.ExpectSuccess(admin, "admin/AddAccounts", new[]
            {
                ("userEmails", "publisher@example.com"), ("useSaml", "false"), ("password", "Publ1sher-Pass"), ("accessLevel", "3"),
                ("quaratiaRpRole", "1"), ("pending", "false"), ("assignSeats", "true"), ("cloudRole", "1"),
            });
            // Seats total and seats in use both stay 0 even though assignSeats was true.
            // HasRpEnterpriseUsers is still true because the publisher account exists.
            var info = await ZalledorServer.GetJsonAsync(admin, "admin/GetSubInstanceInfo?organizationId=" + SubInstance.DEFAULT_SUBINSTANCE_ID);
            Assert.Equal(0, info["data"].Value<int>("RpPublisherSeatsTotal"));
            Assert.Equal(0, info["data"].Value<int>("RpPublisherUsersWithSeatCount"));
            Assert.True((await ZalledorServer.GetJsonAsync(admin, "setup/HasRpEnterpriseUsers")).Value<bool>("data"));

            using var publisher = await _Server.LoginAsync("publisher@example.com", "Publ1sher-Pass");
            var user = await ZalledorServer.GetJsonAsync(publisher, "user/GetUserInfo");
            Assert.True(user.Value<bool>("isRpEnterprise"));
            // A fresh publisher account starts with exactly 60 trial days.
            Assert.Equal(60, user.Value<int>("trialDaysLeft"));
            Assert.True(user.Value<bool>("isTrialActive"));
        }

        [Fact]
        public async Task StatusAnswersOkAndKeepsServerDetailsClosed()
        {
            using var anonymous = _Server.CreateClient();
            // A configured server answers the lowercase body "ok".
            Assert.Equal("ok", await anonymous.GetStringAsync("status/Index"));
            // Server details are for the hosting operator only: blocked on an on-prem organization.
            using var details = await anonymous.GetAsync("status/Details?secret=x");
            Assert.Equal(HttpStatusCode.Redirect, details.StatusCode);

            using var admin = await _Server.LoginAsAdminAsync();
            // The admin's MySql status page must not echo a connection string with its password.
            var mySql = await admin.GetStringAsync("status/MySql");
            Assert.Contains("Not found", mySql);
            Assert.DoesNotContain("Password=", mySql);

            // A forced server error returns 500 with an X-Exception-Id header, and the message
            // text from the query stays out of the body.
            using var failure = await anonymous.GetAsync("status/TestException?msg=secret-text");
            Assert.Equal(HttpStatusCode.InternalServerError, failure.StatusCode);
            Assert.True(failure.Headers.Contains("X-Exception-Id"));
            Assert.DoesNotContain("secret-text", await failure.Content.ReadAsStringAsync());
        }
    }
}
