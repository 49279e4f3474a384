/*
 * Covers notification settings, subscriptions and mute items through the notification endpoints,
 * and pushes from the notifications hub. Each test creates its own users on the shared server. The
 * subscription tests walk through add, duplicate, list, edit and delete for email and Teams. They
 * also follow Slack's authorization redirect and its cancel callback, and check the refusals for a
 * daily rate on Teams, an empty webhook and an unshared workspace. The hub test connects two users
 * with their login cookies and checks that a workspace change reaches only the user it was shared
 * with.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    // Notification settings and subscriptions (notification/*) and the push hub (/hubs/notifications).
    public class NotificationJobsTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public NotificationJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task EmailSettingsAndEmailAndTeamsSubscriptions()
        {
            // The count of two subscriptions asserted below rests on this new user having none
            // before the test.
            var (user, _, _) = await _Server.NewUserAsync();
            var fsId = await ActionLinkTests.CreateWorkspaceAsync(user, "Watched", await ZalledorServer.OrganizationIdAsync(user));

            // The setting is sent as the name Some and comes back as the number 1, both in the
            // save response and in the single settings item read back.
            var saved = await ZalledorServer.ExpectSuccess(user, "notification/SaveNotificationSettings", new[] { ("notificationType", "Email"), ("projectCommentsType", "Some") });
            Assert.Equal(1, saved["data"].Value<int>("ProjectCommentsType"));
            var settings = await ZalledorServer.GetJsonAsync(user, "notification/GetNotificationSettings");
            Assert.Equal(1, settings["data"]["Items"].Single().Value<int>("ProjectCommentsType"));

            // A daily email subscription on the workspace; the list below shows it with Method 0,
            // SubRate 1 and the workspace's name.
            await ZalledorServer.ExpectSuccess(user, "notification/AddSubscription", new[] { ("targetId", fsId), ("targetType", "filesystem"), ("subscriptionRate", "daily") });
            // A Teams subscription keeps the webhook URL it is given (the notification emailer posts to it).
            var webhook = "http://127.0.0.1:9/teams-webhook";
            var teams = await ZalledorServer.ExpectSuccess(user, "notification/AddSubscription", new[]
            {
                ("targetId", ""), ("targetType", "all"), ("subscriptionRate", "instant"), ("isMsTeams", "true"), ("msTeamsUrl", webhook),
            });
            Assert.Equal(3, teams["data"].Value<int>("Method"));
            // PostAsync rather than ExpectSuccess, since the identical Teams subscription must be
            // refused; the list therefore holds one email entry and one Teams entry.
            var again = await ZalledorServer.PostAsync(user, "notification/AddSubscription", new[]
            {
                ("targetId", ""), ("targetType", "all"), ("subscriptionRate", "instant"), ("isMsTeams", "true"), ("msTeamsUrl", webhook),
            });
            Assert.Equal("Notification already exists.", again.Value<string>("message"));

            var list = (await ZalledorServer.GetJsonAsync(user, "notification/GetUserSubscriptions"))["data"]["Items"];
            Assert.Equal(2, list.Count());
            var email = list.Single(n => n.Value<int>("Method") == 0);
            Assert.Equal(("Watched", 1), (email.Value<string>("WorkspaceName"), email.Value<int>("SubRate")));
            Assert.Equal(webhook, list.Single(n => n.Value<int>("Method") == 3).Value<string>("MsTeamsUrl"));

            // Editing the email subscription to all targets at the instant rate returns TargetType
            // 0 and SubRate 0, where daily gave SubRate 1 above.
            var edited = await ZalledorServer.ExpectSuccess(user, "notification/EditSubscription", new[]
            {
                ("notificationId", email.Value<string>("Id")), ("newTargetId", ""), ("newTargetType", "all"), ("newSubRate", "instant"),
            });
            Assert.Equal((0, 0), (edited["data"].Value<int>("TargetType"), edited["data"].Value<int>("SubRate")));
            // After the delete, only the Teams subscription remains.
            await ZalledorServer.ExpectSuccess(user, "notification/DeleteSubscription", new[] { ("notificationId", email.Value<string>("Id")) });
            Assert.Single((await ZalledorServer.GetJsonAsync(user, "notification/GetUserSubscriptions"))["data"]["Items"]);
        }

        [Fact]
        public async Task SlackSubscriptionGoesThroughSlacksAuthorizePageAndBack()
        {
            var (user, _, _) = await _Server.NewUserAsync();
            // A Slack add does not finish on its own: the response carries a redirecturl to
            // Slack's authorize page instead.
            var slack = await ZalledorServer.ExpectSuccess(user, "notification/AddSubscription", new[]
            {
                ("targetId", ""), ("targetType", "all"), ("subscriptionRate", "instant"), ("isSlack", "true"),
            });
            var authorize = new Uri(slack.Value<string>("redirecturl"));
            Assert.StartsWith("https://slack.com/oauth/v2/authorize?scope=incoming-webhook", authorize.ToString());
            var query = System.Web.HttpUtility.ParseQueryString(authorize.Query);
            // The redirect_uri inside the authorize URL is the server's own callback; only its
            // path is compared, without the query.
            var callback = new Uri(query["redirect_uri"]);
            Assert.Equal(_Server.BaseUrl + "/notification/slackregisteruser", callback.GetLeftPart(UriPartial.Path));
            Assert.False(string.IsNullOrEmpty(query["state"]));

            // Slack sends the user back without a code when they cancel: back to the settings page, no error.
            using var back = await user.GetAsync(callback.PathAndQuery.TrimStart('/') + "&state=" + WebUtility.UrlEncode(query["state"]));
            // A Redirect status can only be seen here if the client does not follow redirects
            // itself.
            Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
            Assert.EndsWith("/settings/notifications", back.Headers.Location.ToString());
        }

        [Fact]
        public async Task SubscriptionRulesRefuseWhatTheyMust()
        {
            var (owner, _, _) = await _Server.NewUserAsync();
            var (other, _, _) = await _Server.NewUserAsync();
            var fsId = await ActionLinkTests.CreateWorkspaceAsync(owner, "Private to owner", await ZalledorServer.OrganizationIdAsync(owner));

            // Posts an add that must fail and returns its message for comparison.
            async Task<string> Refused(HttpClient client, params (string, string)[] form)
            {
                var answer = await ZalledorServer.PostAsync(client, "notification/AddSubscription", form);
                Assert.False(answer.Value<bool>("success"));
                return answer.Value<string>("message");
            }

            // Daily is refused with Teams even when a webhook URL is given.
            Assert.Equal("Daily notifications not supported for Slack or Microsoft Teams.",
                await Refused(owner, ("targetId", fsId), ("targetType", "filesystem"), ("subscriptionRate", "daily"), ("isMsTeams", "true"), ("msTeamsUrl", "http://127.0.0.1:9/x")));
            Assert.Equal("Invalid Microsoft Teams Webhook URL provided.",
                await Refused(owner, ("targetId", fsId), ("targetType", "filesystem"), ("subscriptionRate", "instant"), ("isMsTeams", "true"), ("msTeamsUrl", "")));
            // A workspace not shared with the user is no target for them.
            Assert.Equal("Invalid target provided, please refresh page and try again.",
                await Refused(other, ("targetId", fsId), ("targetType", "filesystem"), ("subscriptionRate", "instant")));
            // None of the refused attempts left a subscription behind for the other user.
            Assert.Empty((await ZalledorServer.GetJsonAsync(other, "notification/GetUserSubscriptions"))["data"]["Items"]);

            // Mute items: one per target; only the owner of one may delete it.
            var muted = await ZalledorServer.ExpectSuccess(owner, "notification/AddNotificationMuteItem", new[] { ("notificationType", "Email"), ("targetId", fsId), ("targetType", "Page") });
            Assert.Equal("Private to owner", muted["data"].Value<string>("WorkspaceName"));
            var twice = await ZalledorServer.PostAsync(owner, "notification/AddNotificationMuteItem", new[] { ("notificationType", "Email"), ("targetId", fsId), ("targetType", "Page") });
            Assert.Equal("Mute item already exists.", twice.Value<string>("message"));
            // The other user sends the owner's item id; the refusal and the single item still
            // listed afterwards show the owner's item survived.
            var notHis = await ZalledorServer.PostAsync(other, "notification/DeleteNotificationMuteItem", new[] { ("notificationMuteItemId", muted["data"].Value<string>("Id")) });
            Assert.False(notHis.Value<bool>("success"));
            Assert.Single((await ZalledorServer.GetJsonAsync(owner, "notification/GetNotificationMuteItems"))["data"]["Items"]);
        }

        [Fact]
        public async Task HubClientReceivesTheInvitationAndTheChangesOfItsWorkspace()
        {
            var (_, memberEmail, _) = await _Server.NewUserAsync();
            var (_, outsiderEmail, _) = await _Server.NewUserAsync();
            // Both users connect and every handler is registered before the admin acts, so no push
            // can arrive before it is awaited.
            await using var member = await ConnectAsync(memberEmail);
            await using var outsider = await ConnectAsync(outsiderEmail);
            var invited = Expect(member, "UserWorkspaceInvited");
            var changed = Expect(member, "WorkspaceChanged");
            var outsiderChanged = Expect(outsider, "WorkspaceChanged");

            using var admin = await _Server.LoginAsAdminAsync();
            var fsId = await ActionLinkTests.CreateWorkspaceAsync(admin, "Pushed", await ZalledorServer.OrganizationIdAsync(admin));
            // Sharing with the member raises UserWorkspaceInvited on the member's connection,
            // carrying the workspace id.
            await ZalledorServer.ExpectSuccess(admin, "fs/ShareFilesystem", new[] { ("filesystemId", fsId), ("userEmails", memberEmail) });
            Assert.Equal(fsId, (await invited.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("FilesystemId").GetString());

            // Joining a workspace's group takes the right to see it: the outsider is left out.
            await member.InvokeAsync("AddToGroup", "workspace:" + fsId);
            // The outsider's join call returns without throwing; whether it took effect shows only
            // in the silence after the rename.
            await outsider.InvokeAsync("AddToGroup", "workspace:" + fsId);
            await ZalledorServer.ExpectSuccess(admin, "fs/RenameFilesystem", new[] { ("filesystemId", fsId), ("name", "Pushed again") });

            Assert.Equal(fsId, (await changed.WaitAsync(TimeSpan.FromSeconds(10))).GetProperty("FilesystemId").GetString());
            // Half a second after the member got the change, the outsider's task must still be
            // pending; this only shows no push came within that window.
            await Task.Delay(500);
            Assert.False(outsiderChanged.IsCompleted);
        }

        /// <summary>
        /// Registers a handler for one hub method and returns a task that completes with the first
        /// payload; TrySetResult ignores later payloads.
        /// </summary>
        private static Task<JsonElement> Expect(HubConnection connection, string method)
        {
            var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            connection.On<JsonElement>(method, payload => received.TrySetResult(payload));
            return received.Task;
        }

        /// <summary>A hub connection carrying the user's login cookies, as the web client's.</summary>
        private async Task<HubConnection> ConnectAsync(string email)
        {
            // The container is shared: the login client fills it with cookies, and the hub
            // connection sends the same cookies, so the hub sees the signed-in user.
            var cookies = new CookieContainer();
            // The login client is disposed once signed in; the cookies stay in the container it
            // filled.
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(_Server.BaseUrl + "/") })
            {
                client.DefaultRequestHeaders.Add("Origin", _Server.BaseUrl);
                await ZalledorServer.ExpectSuccess(client, "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", ZalledorServer.UserPassword), ("clearPass", "true") });
            }
            var connection = new HubConnectionBuilder()
                .WithUrl(_Server.BaseUrl + "/hubs/notifications", o =>
                {
                    o.Cookies = cookies;
                    o.Headers.Add("Origin", _Server.BaseUrl);
                })
                .Build();
            await connection.StartAsync();
            return connection;
        }
    }
}
