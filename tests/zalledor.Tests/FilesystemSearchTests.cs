/*
 * Checks that the filesystem search endpoint matches nodes by a fragment of their name and
 * respects workspace access. The admin builds two workspaces in one organization, each holding one
 * project made by the helper. Only one workspace is shared with a newly created user. That user
 * then searches each workspace: the shared one returns the project's path, and the other returns
 * success false.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    // users/{user?}/filesystem/search finds nodes by part of their name in the organization's
    // workspaces the user can see.
    public class FilesystemSearchTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public FilesystemSearchTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task SearchFindsProjectsOnlyInWorkspacesTheUserCanSee()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var organizationId = await ZalledorServer.OrganizationIdAsync(admin);
            var team = await CreateWorkspaceWithProject(admin, organizationId, "Team Space", "Alpha Project");
            var secret = await CreateWorkspaceWithProject(admin, organizationId, "Private Space", "Alpha Secret");

            await _Server.CreateUserAsync("bob@example.com", "B0b-Passw0rd!");
            // Only the team workspace is shared, with viewerOnly false; the private one stays the
            // admin's alone, and the refused search at the end depends on that.
            await ZalledorServer.ExpectSuccess(admin, "fs/ShareFilesystem", new[] { ("filesystemId", team), ("userEmails", "bob@example.com"), ("viewerOnly", "false") });

            using var bob = await _Server.LoginAsync("bob@example.com", "B0b-Passw0rd!");
            // The query lpha sits inside the name, not at its start, so the single expected path
            // shows the search matches fragments; results are reduced to their path strings before
            // comparing.
            var found = await ZalledorServer.GetJsonAsync(bob, $"users/me/filesystem/search?filesystem={team}&query=lpha");
            Assert.Equal(new[] { "/Team Space/Alpha Project" }, found["results"].Select(r => r.Value<string>("path")));

            var refused = await ZalledorServer.GetJsonAsync(bob, $"users/me/filesystem/search?filesystem={secret}&query=lpha");
            Assert.False(refused.Value<bool>("success"));
        }

        private static async Task<string> CreateWorkspaceWithProject(System.Net.Http.HttpClient client, string organizationId, string name, string project)
        {
            var created = await ZalledorServer.ExpectSuccess(client, "fs/CreateFilesystem", new[] { ("Name", name), ("OrganizationId", organizationId), ("organizationId", organizationId) });
            var filesystemId = created["data"]["FilesystemInfo"].Value<string>("FilesystemId");
            // The Prototype route (prototype/{action}/{shortcut}) wants a shortcut segment; CreateEmpty reads none.
            await ZalledorServer.ExpectSuccess(client, "prototype/CreateEmpty/-", new[] { ("filesystemId", filesystemId), ("Name", project) });
            return filesystemId;
        }
    }
}
