/*
 * Runs the built NotificationEmailer against a real database and loopback endpoints and checks
 * what it sends. The fixture installs it once for the test class, gives it settings that point
 * SMTP at an in-process sink and turn on Teams posts, records every HTTP request to a loopback
 * listener, and points this process's configuration at the database. Each test seeds users, a
 * commented project and subscriptions in one committed transaction, runs the emailer with a single
 * argument ("1" for the digest run, "0" for the instant run), and then checks the mails or posts
 * received and the batch log row. Both tests share the fixture's database, sink and post queue,
 * and none of them is reset between the tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Linq;
using Quaratia.Cloud.Mailer.Templates;
using AxshareCleanup.Tests;
using QuaratiaCloudMailerTemplates.Tests;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Xunit;

namespace NotificationEmailer.Tests
{
    /// <summary>
    /// The emailer installed beside the web site's settings (see Installation), with its own
    /// appsettings.json for mail and webhooks, an SMTP sink and a webhook listener on loopback.
    /// </summary>
    public sealed class EmailerFixture : IDisposable
    {
        public Installation Install { get; } = new Installation("t_emailer");
        public SmtpSink Sink { get; } = new SmtpSink();
        public string Emailer { get; }
        public string WebhookUrl { get; }
        /// <summary>
        /// Filled by the listener loop on a background thread, hence a concurrent queue.
        /// </summary>
        public ConcurrentQueue<(string Path, string Body)> Posts { get; } = new ConcurrentQueue<(string, string)>();
        private readonly HttpListener _Listener = new HttpListener();

        public EmailerFixture()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped so that HttpListener can
            // bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            WebhookUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            // The URL ends with "/", which HttpListener requires of a prefix.
            _Listener.Prefixes.Add(WebhookUrl);
            _Listener.Start();
            // Each request's path and body are queued and its response is closed with the default
            // status, so the emailer's post completes.
            _ = Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    var context = await _Listener.GetContextAsync();
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        Posts.Enqueue((context.Request.Url.AbsolutePath, await reader.ReadToEndAsync()));
                    }
                    context.Response.Close();
                }
            });

            // The emailer program goes to services/NotificationEmailer inside the same install as
            // the site settings.
            Emailer = Install.AddProgram("NotificationEmailer");
            // Written beside the exe, so these mail and webhook settings are the emailer's own,
            // next to the database settings in the site folder.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Emailer), "appsettings.json"), JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                ["EmailsEnabled"] = "true",
                ["SmtpHost"] = "127.0.0.1",
                ["SmtpPort"] = Sink.Port.ToString(),
                ["SmtpSsl"] = "false",
                ["EmailSenderAddress"] = "noreply@mail.test",
                ["LastUsedHost"] = "mail.test",
                ["SendMsTeams"] = "true",
                // The digest window then ends now instead of at 03:00 UTC.
                ["TEST_INTERVAL"] = "true",
            }));
            // After this, Db.CreateSession in the tests opens sessions on the same database the
            // emailer reads.
            Install.UseFromTests();
        }

        public void Dispose()
        {
            // The listener is closed before the install is removed.
            _Listener.Close();
            Install.Dispose();
        }
    }

    public class EmailerRunTests : IClassFixture<EmailerFixture>
    {
        private readonly EmailerFixture _Env;

        public EmailerRunTests(EmailerFixture env)
        {
            _Env = env;
        }

        private static User NewUser(ISession session, string name)
        {
            // Each user gets a random id and the email {name}@example.com, which the mail
            // assertions match on.
            var user = User.CreateValdeRoAccount(Guid.NewGuid(), $"{name}@example.com", true);
            user.Nickname = name;
            session.Save(user);
            return user;
        }

        /// <summary>A project in the owner's workspace, with a comment on it by another user, as the web server stores it.</summary>
        private static (ShortcutKey Key, Filesystem Workspace, NotificationEvent Comment) Commented(ISession session, User owner, User author, string text)
        {
            // The project is reachable from the workspace only through the file node created in
            // its root folder below.
            var workspace = Filesystem.Create(owner, "Team", session, FilesystemDefaultMappingType.None, SubInstance.DEFAULT_SUBINSTANCE_ID);
            var key = ShortcutKey.CreateShortcut(owner, SubInstance.DEFAULT_SUBINSTANCE_ID, "Checkout", null, true, session);
            FilesystemNode.CreateFileNode(FilesystemNode.CreateRootFolderForFilesystem(workspace, session), key, session);
            var message = new NotificationMessage<DiscussionPayload>
            {
                Action = NotificationAction.Created,
                Message = text,
                CreatorName = author.Nickname,
                CreatorEmail = author.Email,
                CreatorId = author.Id,
                Payload = new DiscussionPayload { DiscussionType = DiscussionType.Original, HostUrl = "https://mail.test/" }
            };
            // The event is stored as a Discussions event with a random source id and the message
            // serialised as JSON.
            return (key, workspace, NotificationEvent.Create(key, NotificationSourceType.Discussions, Guid.NewGuid(), message.ToJson(), session));
        }

        [Fact]
        public void DigestRunMailsTheCommentToSubscribersAndStoredDailyRecipients()
        {
            // The ids are copied out so that the checks after the run can query in a new session.
            Guid ownerId, readerId, eventId;
            using (var session = Db.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var owner = NewUser(session, "owner");
                var author = NewUser(session, "author");
                var reader = NewUser(session, "reader");
                var (key, workspace, comment) = Commented(session, owner, author, "Please move the pay button up");
                // The owner subscribed to a daily digest; the reader is a daily recipient stored with the event.
                session.Save(new Notification { SubscriberId = owner.Id, TargetType = Notification.EntryType.All, SubscriptionType = Notification.SubscriptionRate.Digest });
                // The reader is stored as a SharedUser recipient for this event, in the project's
                // workspace.
                NotificationEventToUser.Create(comment.Id, key.Id, workspace.Id, new HashSet<(UserStatus, User)> { (UserStatus.SharedUser, reader) }, session);
                tx.Commit();
                (ownerId, readerId, eventId) = (owner.Id, reader.Id, comment.Id);
            }

            // "1" is the argument used for the digest run.
            var output = _Env.Install.Run(_Env.Emailer, "1");

            var mails = _Env.Sink.Messages.ToArray();
            // The program's output is the failure message, so a wrong count shows what the emailer
            // printed.
            Assert.True(mails.Length == 2, output);
            // Each mail has exactly one recipient; sorting the addresses makes the check
            // independent of send order.
            Assert.Equal(new[] { "owner@example.com", "reader@example.com" }, mails.Select(m => m.To.Mailboxes.Single().Address).OrderBy(x => x));
            Assert.All(mails, m => Assert.Contains("Please move the pay button up", m.TextBody));
            using (var session = Db.CreateSession())
            {
                // One delivery row is expected per user mailed, tied to this event.
                Assert.Equal(new[] { ownerId, readerId }.OrderBy(x => x), session.Query<UserNotificationDelivery>().Where(d => d.NotificationEventId == eventId).Select(d => d.UserId).ToList().OrderBy(x => x));
                // Single also requires that exactly one digest batch log row exists.
                Assert.NotNull(session.Query<NotificationDigestBatchLog>().Single().CompletedOn);
            }
        }

        [Fact]
        public void InstantRunPostsTheCommentToTheTeamsWebhook()
        {
            using (var session = Db.CreateSession())
            using (var tx = session.BeginTransaction())
            {
                var owner = NewUser(session, "lead");
                // The owner is both the project owner and the comment's author here.
                var (key, _, _) = Commented(session, owner, owner, "Header overlaps the logo");
                // The listener records this post under the path "/teams".
                session.Save(new Notification { SubscriberId = owner.Id, TargetType = Notification.EntryType.Shortcut, TargetId = key.Id, SubscriptionType = Notification.SubscriptionRate.Instant, MsTeamsWebhookUrl = _Env.WebhookUrl + "teams" });
                // On premises Slack is off, so this subscription gets no post.
                session.Save(new Notification { SubscriberId = owner.Id, TargetType = Notification.EntryType.Shortcut, TargetId = key.Id, SubscriptionType = Notification.SubscriptionRate.Instant, SlackWebhookUrl = _Env.WebhookUrl + "slack" });
                tx.Commit();
            }

            // "0" is the argument used for the instant run.
            var output = _Env.Install.Run(_Env.Emailer, "0");

            // Exactly one post is expected: the Teams one, not the Slack one.
            Assert.True(_Env.Posts.Count == 1, output);
            var post = _Env.Posts.Single();
            Assert.Equal("/teams", post.Path);
            Assert.Contains("Header overlaps the logo", post.Body);
            // The Teams payload carries "message" as its top-level type.
            Assert.Equal("message", JsonConvert.DeserializeObject<Dictionary<string, object>>(post.Body)["type"]);
            using (var session = Db.CreateSession())
            {
                Assert.NotNull(session.Query<NotificationBatchLog>().Single().CompletedOn);
            }
        }
    }
}
