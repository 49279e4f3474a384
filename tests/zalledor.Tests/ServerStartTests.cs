/*
 * Two xUnit test classes check the server's status endpoint and routing before and after first
 * setup. ServerStartTests shares a configured ZalledorServer: it calls status anonymously, then
 * logs in as admin and reads the workspace list. SetupStateTests shares an
 * UnconfiguredZalledorServer: status fails, pages redirect to the app shell, and setup calls with
 * a wrong database password fail without creating the database. Because of IClassFixture, xUnit
 * builds one fixture per class and every test in that class runs against that same server.
 */
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MySqlConnector;
using Xunit;

namespace zalledor.Tests
{
    // The server starts against MariaDB, answers status, and first setup ends with an admin who can
    // log in and see the default workspace.
    public class ServerStartTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public ServerStartTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task AfterFirstSetupStatusIsOkAndAdminSeesDefaultWorkspace()
        {
            using var anonymous = _Server.CreateClient();
            var status = await anonymous.GetAsync("status");
            Assert.Equal(HttpStatusCode.OK, status.StatusCode);

            using var admin = await _Server.LoginAsAdminAsync();
            var workspaces = await ZalledorServer.GetJsonAsync(admin, "fs/GetUserWorkspaces");
            Assert.True(workspaces.Value<bool>("success"));
            // Single throws unless exactly one filesystem in the list has IsDefaultFs set, so this
            // line also proves there is one and only one default workspace.
            var defaultFs = workspaces["data"]["Filesystems"].Single(fs => fs.Value<bool>("IsDefaultFs"));
            Assert.True(defaultFs.Value<bool>("IsOwner"));
        }
    }

    public class SetupStateTests : IClassFixture<UnconfiguredZalledorServer>
    {
        private readonly UnconfiguredZalledorServer _Server;

        public SetupStateTests(UnconfiguredZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task BeforeSetupStatusIsNotOkAndPagesGoToSetup()
        {
            using var client = _Server.CreateClient();
            var status = await client.GetAsync("status");
            Assert.Equal(HttpStatusCode.InternalServerError, status.StatusCode);
            Assert.Equal("Not Ok", await status.Content.ReadAsStringAsync());

            var page = await client.GetAsync("fs/GetUserWorkspaces");
            Assert.Equal(HttpStatusCode.Redirect, page.StatusCode);
            // The expected value is BaseUrl plus "/app", so the server must send an absolute
            // Location header, not a relative path.
            Assert.Equal(_Server.BaseUrl + "/app", page.Headers.Location.ToString());
            var shell = await client.GetAsync("app");
            Assert.Equal(HttpStatusCode.OK, shell.StatusCode);
            Assert.Contains("<div id=\"app\">", await shell.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SetupWithWrongDbPasswordIsRefused()
        {
            using var client = _Server.CreateClient();
            var check = await ZalledorServer.PostAsync(client, "setup/CheckConnection", ZalledorServer.DbForm(password: "wrong"));
            Assert.False(check.Value<bool>("success"));
            Assert.StartsWith("Unable to connect to the server with the specified server type and connection string.", check.Value<string>("message"));
            Assert.Contains("Access denied", check.Value<string>("message"));

            var create = await ZalledorServer.PostAsync(client, "setup/CreateDatabase", ZalledorServer.DbForm(_Server.DbName, "wrong"));
            Assert.False(create.Value<bool>("success"));
            Assert.Contains("Access denied", create.Value<string>("message"));
            // A separate root connection with no database selected queries information_schema, so
            // a count of 0 shows the refused CreateDatabase left no schema behind.
            await using var connection = new MySqlConnection($"Server={ZalledorServer.DbHost};User ID={ZalledorServer.DbUser};Password={ZalledorServer.DbPassword}");
            await connection.OpenAsync();
            using var command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", connection);
            command.Parameters.AddWithValue("@name", _Server.DbName);
            Assert.Equal(0L, await command.ExecuteScalarAsync());
        }
    }
}
