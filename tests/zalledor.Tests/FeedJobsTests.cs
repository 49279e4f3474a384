/*
 * Creates a workspace with four known events through WorkspaceWithActivityAsync, then reads
 * feed/GetItemsForFilesystem as a member. The checks cover order, event contents, shortcuts,
 * profiles, paging by UntilTime, the highlights filter and refusal for outsiders and deleted
 * workspaces. Workspace and project creation come from helpers on ActionLinkTests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    // A workspace's activity feed (feed/GetItemsForFilesystem) over the database activity store.
    public class FeedJobsTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public FeedJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task MemberReadsTheWorkspaceActivityNewestFirst()
        {
            var (admin, member, memberId, fsId, shortcut) = await WorkspaceWithActivityAsync("Feed");

            var feed = (await ZalledorServer.GetJsonAsync(member, "feed/GetItemsForFilesystem?filesystemId=" + fsId))["data"];

            // ActivityEvent.EventType: Workspace = 1, Shortcut = 2; WorkspaceAction Created = 0, Joined = 1, Renamed = 6.
            var items = feed["FeedItems"].ToList();
            // Events come newest first, the reverse of the helper's steps: rename (1,6), project
            // (2,0), member joined (1,1), workspace created (1,0).
            Assert.Equal(new[] { (1, 6), (2, 0), (1, 1), (1, 0) }, items.Select(i => (i.Value<int>("Type"), i["Data"].Value<int>("Action"))));
            Assert.Equal(("Feed", "Feed renamed"), (items[0]["Data"].Value<string>("Previous"), items[0]["Data"].Value<string>("Current")));
            // The shortcut event names the project, whose details sit in the separate Shortcuts
            // map keyed by that id.
            Assert.Equal(shortcut, items[1].Value<string>("Shortcut"));
            Assert.Equal(memberId, items[2]["Data"].Value<string>("UserId"));
            Assert.Equal("Feed project", feed["Shortcuts"][shortcut].Value<string>("Name"));
            Assert.Equal("Feed renamed", feed["FilesystemInfo"].Value<string>("Name"));
            // Every user of the page has a profile.
            Assert.Contains(memberId, ((JObject)feed["Profiles"]).Properties().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            // Only two profiles come back, presumably the admin and the member, the two users
            // behind these events.
            Assert.Equal(2, ((JObject)feed["Profiles"]).Count);
            admin.Dispose();
        }

        [Fact]
        public async Task PagesHighlightsAndAccess()
        {
            var (admin, member, _, fsId, _) = await WorkspaceWithActivityAsync("Paged");
            var path = "feed/GetItemsForFilesystem?filesystemId=" + fsId;

            var first = (await ZalledorServer.GetJsonAsync(member, path + "&PageSize=2"))["data"]["FeedItems"];
            Assert.Equal(2, first.Count());
            // The oldest item of the first page is the project event; its timestamp is sent back
            // round-trip formatted.
            var until = first.Last().Value<DateTime>("Timestamp").ToString("o");
            var rest = (await ZalledorServer.GetJsonAsync(member, $"{path}&PageSize=10&UntilTime={WebUtility.UrlEncode(until)}"))["data"]["FeedItems"];
            // UntilTime returns only items older than that timestamp: the join (1) and the
            // creation (0), without repeating the boundary item.
            Assert.Equal(new[] { 1, 0 }, rest.Select(i => i["Data"].Value<int>("Action")));

            // Creating, joining and renaming are no highlights.
            Assert.Empty((await ZalledorServer.GetJsonAsync(member, path + "&HighlightsOnly=true"))["data"]["FeedItems"]);

            var (outsider, _, _) = await _Server.NewUserAsync();
            // A user without a share in the workspace gets success false.
            Assert.False((await ZalledorServer.GetJsonAsync(outsider, path)).Value<bool>("success"));

            await ZalledorServer.ExpectSuccess(admin, "fs/DeleteFilesystem", new[] { ("filesystemId", fsId) });
            var deleted = await ZalledorServer.GetJsonAsync(admin, path);
            Assert.False(deleted.Value<bool>("success"));
            // After deletion even the owner gets a failure with no data.
            Assert.Null(deleted["data"]);
            admin.Dispose();
        }

        /// <summary>
        /// The admin creates a workspace, shares it with a new member (joined at once: same organization and domain),
        /// adds a project and renames the workspace: four events.
        /// </summary>
        private async Task<(HttpClient Admin, HttpClient Member, string MemberId, string FilesystemId, string Shortcut)> WorkspaceWithActivityAsync(string name)
        {
            // The admin client is returned open; the calling test disposes it.
            var admin = await _Server.LoginAsAdminAsync();
            var fsId = await ActionLinkTests.CreateWorkspaceAsync(admin, name, await ZalledorServer.OrganizationIdAsync(admin));
            var (member, memberEmail, memberId) = await _Server.NewUserAsync();
            // Sharing records the member's join at once, so no acceptance step is needed.
            await ZalledorServer.ExpectSuccess(admin, "fs/ShareFilesystem", new[] { ("filesystemId", fsId), ("userEmails", memberEmail) });
            var shortcut = await ActionLinkTests.CreateProjectAsync(admin, fsId, name + " project");
            await ZalledorServer.ExpectSuccess(admin, "fs/RenameFilesystem", new[] { ("filesystemId", fsId), ("name", name + " renamed") });
            return (admin, member, memberId, fsId, shortcut);
        }
    }
}
