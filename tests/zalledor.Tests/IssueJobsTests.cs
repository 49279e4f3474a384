/*
 * Exercises a team project's issue and comment endpoints end to end. It covers posting issues and
 * replies and listing them, screenshots served by token, and refusals for an empty description, a
 * mismatched user and a deleted thread. Each test first builds a project through the desktop app
 * with one commit and marks its prototype generated directly in the database. It then acts through
 * an admin HTTP client that sends AJAX headers. The first test also listens on the notifications
 * hub for a comments-changed push and polls the database until the background notification rows
 * appear.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ValdeRo.Model.NH;
using Xunit;

namespace zalledor.Tests
{
    // Comments and issues (issue/*, /gss/ screenshots) on a project, with notification rows (001) and
    // a push through the notifications hub.
    public class IssueJobsTests : IClassFixture<TeamProjectServer>
    {
        /// <summary>
        /// The page every commit and issue refers to; form fields send it with dashes, while the
        /// commit's bundle key uses it without them.
        /// </summary>
        private const string PageId = "11111111-1111-1111-1111-111111111111";
        private readonly TeamProjectServer _Server;

        public IssueJobsTests(TeamProjectServer server)
        {
            _Server = server;
        }

        /// <summary>A team project with one commit (the commit gives it the prototype comments are made on).</summary>
        private async Task<(string Shortcut, string Token)> CreateProjectAsync(string name)
        {
            // The desktop sign-in yields the token used for the commit calls and, in the first
            // test, as the hub's utoken cookie.
            var (app, token) = await DesktopApp.SignInAsync(_Server, ZalledorServer.AdminEmail, ZalledorServer.AdminPassword);
            var shortcut = (await DesktopApp.Versions(app, token, "Create", ("projectName", name))).Value<string>("Payload");
            // Revision 0 carries two entries: the version key and a bundle for the page, keyed by
            // the page id stripped of dashes followed by /bundle.
            var commit = await DesktopApp.CommitAsync(app, token, shortcut, 0, "first",
                new[] { (DesktopApp.VersionKey, new byte[] { 1 }), (PageId.Replace("-", "") + "/bundle", DesktopApp.Bundle(("page.json", "{}"))) });
            Assert.True(commit.Value<bool>("success"), commit.ToString());
            // What the generator (011, not run here) writes when it is done: the prototype is generated, the link ready.
            await using var connection = await _Server.OpenDbAsync();
            using var generated = new MySqlCommand("UPDATE valdero_Prototype p JOIN valdero_ShortcutKey s ON s.TargetPrototypeId = p.Id " +
                                                   "SET p.GenerationTimestamp = UTC_TIMESTAMP() WHERE s.Shortcut = @shortcut", connection);
            generated.Parameters.AddWithValue("@shortcut", shortcut);
            // Exactly one row must change; zero would mean the shortcut is linked to no prototype
            // through TargetPrototypeId.
            Assert.Equal(1, await generated.ExecuteNonQueryAsync());
            return (shortcut, token);
        }

        /// <summary>
        /// The default workspace's OwnerId serves as the admin's user id; issue calls send it as
        /// userId, and the spoofed call below shows the server compares it with the signed-in user.
        /// </summary>
        private static async Task<string> AdminIdAsync(HttpClient admin)
            => (await ZalledorServer.DefaultWorkspaceAsync(admin)).Value<string>("OwnerId");

        /// <summary>The admin's browser: signed in, sending its calls as AJAX as the prototype player does.</summary>
        private async Task<HttpClient> AdminAsync()
        {
            var admin = await _Server.LoginAsAdminAsync();
            admin.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
            return admin;
        }

        private static Task<JObject> Issue(HttpClient client, string action, params (string, string)[] form)
            => ZalledorServer.PostAsync(client, "issue/" + action, form);

        [Fact]
        public async Task IssueAndReplyAreListedNotifiedAndPushed()
        {
            var (shortcut, token) = await CreateProjectAsync("Commented");
            using var admin = await AdminAsync();
            var adminId = await AdminIdAsync(admin);

            // RunContinuationsAsynchronously keeps the awaiting test code off the hub's receive
            // callback, and TrySetResult ignores any further pushes after the first.
            var pushed = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            await using var hub = new HubConnectionBuilder()
                .WithUrl(_Server.BaseUrl + "/hubs/notifications", o =>
                {
                    // The hub authenticates with the desktop token as the utoken cookie for the
                    // base URL, plus an Origin header naming the server.
                    o.Cookies.Add(new Uri(_Server.BaseUrl), new Cookie("utoken", token));
                    o.Headers["Origin"] = _Server.BaseUrl;
                })
                .Build();
            hub.On<JsonElement>("ShortcutCommentsChanged", args => pushed.TrySetResult(args));
            await hub.StartAsync();
            // The handler is registered and the group joined before any issue is posted, so the
            // push cannot arrive unseen; the group name uses the lowercased shortcut.
            await hub.InvokeAsync("AddToGroup", "shortcut-comments:" + shortcut.ToLowerInvariant());

            var added = await Issue(admin, "Add", ("shortcut", shortcut), ("tag", "add-1"), ("pageId", PageId), ("pageName", "Home"),
                ("userId", adminId), ("creator", "Admin"), ("description", "The button is too small"), ("isRichText", "false"));
            Assert.True(added.Value<bool>("success"), added.ToString());
            // The issue code from the Add response is what ties the reply below to this issue.
            var code = added["data"]["issue"].Value<string>("code");
            var reply = await Issue(admin, "AddComment", ("shortcut", shortcut), ("tag", "reply-1"), ("issueCode", code), ("pageId", PageId),
                ("userId", adminId), ("commenter", "Admin"), ("commentText", "Made it bigger"), ("isRichText", "false"));
            Assert.True(reply.Value<bool>("success"), reply.ToString());

            var listed = (await ZalledorServer.GetJsonAsync(admin, $"issue/ListIssuesByShortcut?shortcut={shortcut}"))["data"]["issues"].Single();
            Assert.Equal("The button is too small", listed.Value<string>("description"));
            Assert.Equal("Made it bigger", listed["comments"].Single().Value<string>("commentText"));

            // Waits at most ten seconds; WaitAsync throws TimeoutException otherwise, which fails
            // the test.
            var push = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(code, push.GetProperty("IssueCode").GetString());

            // The notification rows are written after the response, in the background.
            await using var connection = await _Server.OpenDbAsync();
            using var command = new MySqlCommand(
                "SELECT COUNT(DISTINCT e.Id), COUNT(u.Id) FROM valdero_NotificationEvent e JOIN valdero_ShortcutKey s ON s.Id = e.ShortcutId " +
                "LEFT JOIN valdero_NotificationEventToUser u ON u.EventId = e.Id WHERE s.Shortcut = @shortcut AND e.SourceTypeId = @discussion", connection);
            command.Parameters.AddWithValue("@shortcut", shortcut);
            command.Parameters.AddWithValue("@discussion", (int)NotificationSourceType.Discussions);
            // Polls up to 50 times at 200 ms, about ten seconds, until both events exist and at
            // least one recipient row does; LEFT JOIN keeps events without recipients in the
            // count, and COUNT(DISTINCT e.Id) counts events rather than joined rows.
            var (events, recipients) = (0L, 0L);
            for (var i = 0; i < 50 && (events < 2 || recipients == 0); i++)
            {
                await Task.Delay(200);
                await using var reader = await command.ExecuteReaderAsync();
                await reader.ReadAsync();
                (events, recipients) = (reader.GetInt64(0), reader.GetInt64(1));
            }
            // Two Discussions events: one for the issue, one for the reply.
            Assert.Equal(2, events);
            Assert.True(recipients > 0);
        }

        [Fact]
        public async Task ScreenshotIsServedThroughItsTokenOnly()
        {
            var (shortcut, _) = await CreateProjectAsync("Screenshots");
            using var admin = await AdminAsync();
            // Two different byte arrays, so each URL can be checked to return exactly its own
            // upload: the full image from fullsizeUrls, the thumbnail from screenshotUrls.
            var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
            var thumbnail = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 4 };
            // The pre-upload takes both images as base64 data URLs and returns an id, which Add
            // then lists in its images field as a JSON array.
            var upload = await Issue(admin, "ImagePreUpload", ("type", "issue"),
                ("image", "data:image/png;base64," + Convert.ToBase64String(png)), ("thumbnail", "data:image/png;base64," + Convert.ToBase64String(thumbnail)));

            var added = await Issue(admin, "Add", ("shortcut", shortcut), ("tag", "shot-1"), ("pageId", PageId), ("pageName", "Home"),
                ("userId", await AdminIdAsync(admin)), ("creator", "Admin"), ("description", "See picture"), ("isRichText", "false"),
                ("images", $"[\"{upload.Value<string>("id")}\"]"));
            var issue = added["data"]["issue"];

            // A client without login cookies: the URLs must work on their token alone.
            using var anonymous = _Server.CreateClient();
            var url = issue["fullsizeUrls"].Single().Value<string>();
            Assert.Equal(png, await anonymous.GetByteArrayAsync(url));
            Assert.Equal(thumbnail, await anonymous.GetByteArrayAsync(issue["screenshotUrls"].Single().Value<string>()));
            // The URL is cut just before token= and a wrong value appended; the answer is the
            // not-found page text rather than the image.
            var wrong = await anonymous.GetStringAsync(url.Substring(0, url.IndexOf("token=")) + "token=wrong");
            Assert.Contains("The page you are looking for does not exist.", wrong);
        }

        [Fact]
        public async Task MissingFieldsOtherUsersAndDeletedThreadsAreRefused()
        {
            var (shortcut, _) = await CreateProjectAsync("Refusals");
            using var admin = await AdminAsync();
            var adminId = await AdminIdAsync(admin);

            var empty = await Issue(admin, "Add", ("shortcut", shortcut), ("tag", "empty-1"), ("pageId", PageId), ("pageName", "Home"),
                ("userId", adminId), ("creator", "Admin"), ("description", ""), ("isRichText", "false"));
            // An empty description is refused with a field message ending in a newline, returned
            // under error rather than message.
            Assert.Equal("description is required.\n", empty.Value<string>("error"));

            // A random userId differs from the signed-in admin, which the server reports as a user
            // mismatch.
            var spoofed = await Issue(admin, "Add", ("shortcut", shortcut), ("tag", "spoof-1"), ("pageId", PageId), ("pageName", "Home"),
                ("userId", Guid.NewGuid().ToString()), ("creator", "Someone"), ("description", "Not me"), ("isRichText", "false"));
            Assert.Equal("There was a user mismatch. Please try again.", spoofed.Value<string>("message"));

            var added = await Issue(admin, "Add", ("shortcut", shortcut), ("tag", "gone-1"), ("pageId", PageId), ("pageName", "Home"),
                ("userId", adminId), ("creator", "Admin"), ("description", "Short lived"), ("isRichText", "false"));
            var code = added["data"]["issue"].Value<string>("code");
            // Deleting the issue by its code marks the thread deleted, so the comment posted next
            // is refused.
            var deleted = await Issue(admin, "Delete", ("shortcut", shortcut), ("tag", "gone-2"), ("issueCode", code), ("userId", adminId), ("commenter", "Admin"));
            Assert.True(deleted.Value<bool>("success"), deleted.ToString());
            var late = await Issue(admin, "AddComment", ("shortcut", shortcut), ("tag", "gone-3"), ("issueCode", code), ("pageId", PageId),
                ("userId", adminId), ("commenter", "Admin"), ("commentText", "Too late"), ("isRichText", "false"));
            Assert.Equal("Could not post new comment. This thread has been deleted.", late.Value<string>("message"));
        }
    }
}
