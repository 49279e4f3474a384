/*
 * Runs the server end to end, with its mail going to an SMTP sink on loopback, and exercises the
 * signed action links in those e-mails. Each test triggers a mail through the HTTP API, pulls the
 * actions/execute link out of the text body, and opens it with a client that has no session. It
 * then checks through the API that the action took effect. One test builds its own link by
 * protecting a payload with the key ring the server stored in its database. Another checks that
 * unknown, altered and stale links change nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quaratia.DataProtection;
using QuaratiaCloudMailerTemplates.Tests;
using ValdeRo.Config.Utils;
using ValdeRo.Constants;
using Xunit;

namespace zalledor.Tests
{
    /// <summary>The server with e-mails on, sent to an SMTP sink on loopback.</summary>
    public class MailingZalledorServer : ZalledorServer
    {
        /// <summary>
        /// The sink listens on its own port, and the server arguments below point SMTP at it.
        /// </summary>
        public SmtpSink Mail { get; } = new SmtpSink();

        /// <summary>
        /// Added to the base server's arguments: e-mails on, SMTP to the sink's loopback port, no
        /// SSL.
        /// </summary>
        protected override IEnumerable<string> ExtraArguments => new[]
        {
            "--EmailsEnabled=true", "--SmtpHost=127.0.0.1", $"--SmtpPort={Mail.Port}", "--SmtpSsl=false",
        };

        /// <summary>Waits for the first e-mail to the address whose subject contains the text.</summary>
        public async Task<MimeMessage> WaitForMailAsync(string to, string subject)
        {
            // Polls every 100 ms, up to 100 times. After about ten seconds it throws, and the
            // message includes the server's output.
            for (var i = 0; i < 100; i++)
            {
                // Mail is sent in the background, so it is polled for. Matching both the recipient
                // and the subject text keeps this from picking up other tests' mails in the shared
                // sink.
                var message = Mail.Messages.FirstOrDefault(m => m.To.Mailboxes.Any(a => a.Address == to) && m.Subject.Contains(subject));
                if (message != null)
                {
                    return message;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException($"No mail to {to} about '{subject}'.\n{Output}");
        }
    }

    // The signed links in e-mails (actions/execute?a=...&p=...) run their action for whoever opens them.
    public class ActionLinkTests : IClassFixture<MailingZalledorServer>
    {
        /// <summary>
        /// One server and one sink serve every test in the class. Each test therefore uses its own
        /// workspace names and looks for its own subject.
        /// </summary>
        private readonly MailingZalledorServer _Server;

        public ActionLinkTests(MailingZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task JoinWorkspaceLinkAcceptsTheInvitation()
        {
            var (owner, _, _) = await _Server.NewUserAsync();
            using var admin = await _Server.LoginAsAdminAsync();
            // A workspace of another organization: the invitation stays pending until the link is opened.
            var fsId = await CreateWorkspaceAsync(owner, "Joined by link", "new");
            await ZalledorServer.ExpectSuccess(owner, "fs/ShareFilesystem", new[] { ("filesystemId", fsId), ("userEmails", ZalledorServer.AdminEmail) });
            Assert.DoesNotContain((await Workspaces(admin))["Filesystems"], f => f.Value<string>("FilesystemId") == fsId);

            var mail = await _Server.WaitForMailAsync(ZalledorServer.AdminEmail, "Joined by link");
            // The link is opened with no session, so only the signed payload says who joins.
            using var response = await _Server.CreateClient().GetAsync(Link(mail, "JoinWorkspace"));

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // Joining redirects to the workspace's manage page in the app.
            Assert.EndsWith("/app/fs/manage/" + fsId, response.Headers.Location.ToString());
            // After the link, the admin's workspace list contains the workspace.
            Assert.Contains((await Workspaces(admin))["Filesystems"], f => f.Value<string>("FilesystemId") == fsId);
        }

        [Fact]
        public async Task RequestAccessLinkSharesTheWorkspaceOnceAndUnsubscribeAllLinkStopsComments()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // This workspace is in the admin's own organization, so the new user's access request
            // is mailed to the admin.
            var fsId = await CreateWorkspaceAsync(admin, "Asked for", await ZalledorServer.OrganizationIdAsync(admin));
            var shortcut = await CreateProjectAsync(admin, fsId, "Asked project");
            var (requester, _, _) = await _Server.NewUserAsync();
            await ZalledorServer.ExpectSuccess(requester, "fs/RequestInvite", new[] { ("shortcut", shortcut) });

            var mail = await _Server.WaitForMailAsync(ZalledorServer.AdminEmail, "Workspace access requested");
            Assert.Contains("is requesting access to Asked project", mail.TextBody);
            var accept = Link(mail, "RequestWorkspaceAccess");
            using var anonymous = _Server.CreateClient();
            // The first visit shares the workspace and shows a confirmation that names it.
            var first = await anonymous.GetStringAsync(accept);
            Assert.Contains("Workspace Invitation Sent", first);
            Assert.Contains("Asked for", first);
            Assert.Contains((await Workspaces(requester))["Filesystems"], f => f.Value<string>("FilesystemId") == fsId);
            // Opening the same link again does not share a second time. The page reports the
            // action as already done.
            Assert.Contains("Already done!", await anonymous.GetStringAsync(accept));

            // The same e-mail's unsubscribe link turns project comments off for the owner (ProjectCommentsMethod.None).
            var unsubscribed = await anonymous.GetStringAsync(Link(mail, "UnsubscribeAllProjects"));
            Assert.Contains("/app/settings/notifications", unsubscribed);
            var settings = await ZalledorServer.GetJsonAsync(admin, "notification/GetNotificationSettings");
            Assert.Equal(2, settings["data"]["Items"].Single(s => s.Value<int>("NotificationType") == 0).Value<int>("ProjectCommentsType"));
        }

        [Fact]
        public async Task UnsubscribeProjectLinkMutesTheProject()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var fsId = await CreateWorkspaceAsync(admin, "Muted", await ZalledorServer.OrganizationIdAsync(admin));
            var shortcut = await CreateProjectAsync(admin, fsId, "Muted project");
            // The owner id of the admin's first listed workspace is taken as the admin's user id
            // for the signed payload.
            var adminId = (await Workspaces(admin))["Filesystems"].First().Value<string>("OwnerId");

            // Nothing in this build sends this link (LinkUtility.GetUnsubscribeProjectLink has no caller): it is made here
            // as LinkUtility makes it, signed with the server's own key ring.
            var link = SignedLink(DataActions.UnsubscribeProject, Guid.Parse(adminId),
                new UnsubscribeProjectModel { ShortcutName = shortcut, ProjectName = "Muted project" });
            // Opened with no session; the payload names the admin as the user to mute the project
            // for.
            var page = await _Server.CreateClient().GetStringAsync(link);

            Assert.Contains("You will no longer receive email notifications for", page);
            Assert.Contains("Muted project", page);
            var muted = await ZalledorServer.GetJsonAsync(admin, "notification/GetNotificationMuteItems");
            // The mute list must then hold exactly this one project.
            Assert.Equal("Muted project", muted["data"]["Items"].Single().Value<string>("ProjectName"));
        }

        [Fact]
        public async Task BadOrStaleLinksShowTheErrorPageAndChangeNothing()
        {
            using var anonymous = _Server.CreateClient();
            // An unknown action name gets a 500 and an error page that shows an error code.
            using var unknown = await anonymous.GetAsync("actions/execute?a=NoSuchAction&p=x");
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Contains("Error code:", await unknown.Content.ReadAsStringAsync());

            var (owner, _, _) = await _Server.NewUserAsync();
            var fsId = await CreateWorkspaceAsync(owner, "Deleted before joining", "new");
            await ZalledorServer.ExpectSuccess(owner, "fs/ShareFilesystem", new[] { ("filesystemId", fsId), ("userEmails", ZalledorServer.AdminEmail) });
            var link = Link(await _Server.WaitForMailAsync(ZalledorServer.AdminEmail, "Deleted before joining"), "JoinWorkspace");

            // A payload changed in transit does not unprotect.
            using var tampered = await anonymous.GetAsync(link.Replace("&p=CfDJ8", "&p=CfDJ9"));
            // Changing the payload's leading characters makes unprotect fail, giving the same 500
            // as an unknown action.
            Assert.Equal(HttpStatusCode.InternalServerError, tampered.StatusCode);

            // A link to a workspace deleted since is turned away by the handler's checks.
            await ZalledorServer.ExpectSuccess(owner, "fs/DeleteFilesystem", new[] { ("filesystemId", fsId) });
            // This link still unprotects, but its workspace is gone. The response is an ordinary
            // page with the friendly message and no error code.
            var stale = await anonymous.GetStringAsync(link);
            Assert.Contains("Something's not quite right...", stale);
            Assert.DoesNotContain("Error code:", stale);
        }

        [Fact]
        public async Task GetDataReadsANewUsersInvitationLink()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var fsId = await CreateWorkspaceAsync(admin, "For a new user", await ZalledorServer.OrganizationIdAsync(admin));
            var newEmail = $"new-{Guid.NewGuid():N}@example.com";
            await ZalledorServer.ExpectSuccess(admin, "fs/ShareFilesystem", new[] { ("filesystemId", fsId), ("userEmails", newEmail) });

            // A new user's e-mail carries the sign-up page link; the page asks actions/GetData what the link is for.
            var signUp = Regex.Match((await _Server.WaitForMailAsync(newEmail, "For a new user")).TextBody, @"join-quaratia\?a=JoinWorkspace&p=(\S+)");
            Assert.True(signUp.Success);
            using var anonymous = _Server.CreateClient();
            // The captured payload is read under the NewUserWorkspaceInvite action. It returns the
            // invited e-mail and the workspace name, and the JSON is printed if success is false.
            var data = await ZalledorServer.GetJsonAsync(anonymous, "actions/GetData?a=NewUserWorkspaceInvite&p=" + signUp.Groups[1].Value);
            Assert.True(data.Value<bool>("success"), data.ToString());
            Assert.Equal(newEmail, data["data"].Value<string>("userEmail"));
            Assert.Equal("For a new user", data["data"].Value<string>("workspaceName"));

            // A changed payload gives a plain failure.
            var changed = await ZalledorServer.GetJsonAsync(anonymous, "actions/GetData?a=NewUserWorkspaceInvite&p=" + signUp.Groups[1].Value[..^4]);
            Assert.False(changed.Value<bool>("success"));
        }

        private static async Task<JToken> Workspaces(HttpClient client)
        {
            // The data part of the signed-in user's workspace list; tests search its Filesystems
            // array by FilesystemId.
            return (await ZalledorServer.GetJsonAsync(client, "fs/GetUserWorkspaces"))["data"];
        }

        /// <summary>
        /// Callers pass either an organization id or the string "new", as the tests above do.
        /// Returns the id of the created workspace.
        /// </summary>
        internal static async Task<string> CreateWorkspaceAsync(HttpClient client, string name, string organizationId)
        {
            var created = await ZalledorServer.ExpectSuccess(client, "fs/CreateFilesystem", new[] { ("Name", name), ("OrganizationId", organizationId) });
            return created["data"]["FilesystemInfo"].Value<string>("FilesystemId");
        }

        /// <summary>
        /// Creates an empty project in the workspace and returns its shortcut code. Later requests
        /// use that code to name the project.
        /// </summary>
        internal static async Task<string> CreateProjectAsync(HttpClient client, string filesystemId, string name)
        {
            var created = await ZalledorServer.ExpectSuccess(client, "prototype/CreateEmpty/new", new[] { ("filesystemId", filesystemId), ("Name", name) });
            return created["data"]["Shortcut"].Value<string>("Shortcut");
        }

        private string Link(MimeMessage mail, string action)
        {
            // The match ends at the first whitespace, so it takes the whole URL as written in the
            // body. A failed match shows the full body.
            var match = Regex.Match(mail.TextBody, $@"http://\S+/actions/execute\?a={action}&p=\S+");
            Assert.True(match.Success, mail.TextBody);
            // Removing the base URL leaves a path relative to the server, like the other requests
            // the tests make.
            return match.Value.Replace(_Server.BaseUrl + "/", "");
        }

        /// <summary>An action link as LinkUtility builds it, protected with the keys the server keeps in its database.</summary>
        private string SignedLink<T>(DataActions action, Guid userId, T data) where T : class
        {
            // A fresh ActionId and the current time are set, so the server sees a new link for the
            // given user.
            var model = new DataModel<T> { Action = action, ActionId = Guid.NewGuid(), CreatedOn = DateTime.UtcNow, UserId = userId, Data = data };
            var services = new ServiceCollection();
            // The application name takes part in data protection key isolation. It has to match
            // the server's, or the server cannot open the payload.
            services.AddDataProtection().SetApplicationName("axshare");
            // The key ring is read from the server's database through ServerKeys instead of a
            // local store, so this process protects with the server's keys.
            services.Configure<KeyManagementOptions>(o => o.XmlRepository = new ServerKeys(_Server));
            using var provider = services.BuildServiceProvider();
            // The purpose string also isolates payloads. It has to be the one the server
            // unprotects action links with.
            var payload = DataProtectionHelpers.Protect(JsonConvert.SerializeObject(model), AxConstants.ActionExecutionProtectionPurpose, provider);
            // URL-encoded because the protected payload goes into the query string.
            return $"actions/execute?a={action}&p={WebUtility.UrlEncode(payload)}";
        }

        /// <summary>Reads the data protection keys the server stored (valdero_DataProtectionKey); stores none.</summary>
        private class ServerKeys : IXmlRepository
        {
            private readonly ZalledorServer _Server;

            public ServerKeys(ZalledorServer server)
            {
                _Server = server;
            }

            /// <summary>
            /// Opens a new connection on each call and parses every stored row into a key element.
            /// </summary>
            public IReadOnlyCollection<XElement> GetAllElements()
            {
                using var connection = new MySqlConnection(_Server.DbConnectionString);
                connection.Open();
                using var command = new MySqlCommand("select Xml from valdero_DataProtectionKey", connection);
                using var reader = command.ExecuteReader();
                var keys = new List<XElement>();
                while (reader.Read())
                {
                    keys.Add(XElement.Parse(reader.GetString(0)));
                }
                return keys;
            }

            public void StoreElement(XElement element, string friendlyName)
            {
                // Throwing stops the local key manager from making and saving a key of its own.
                // The test relies on the server having stored its keys already.
                throw new InvalidOperationException("The server has stored no key yet.");
            }
        }
    }
}
