/*
 * Tests the e-mail service as the emailer and web server assemble it. A provider built per sender
 * type joins a sender, the renderer and the service, and each kind of e-mail is sent through it.
 * With the SMTP sender, every message reaches the loopback SmtpSink, where the test checks the
 * recipient, subject, and text and HTML bodies. For the digest it also checks ordering and an
 * unsubscribe payload that decodes with the provider's data protection. A second test goes through
 * the Mandrill sender and a refused recipient. Configuration is global and set once by the static
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Mandrill;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Quaratia.Cloud.Mailer.Templates;
using Quaratia.Cloud.Mailer.Templates.Rendering;
using Quaratia.Cloud.Mailer.Templates.Services;
using Quaratia.DataProtection;
using ValdeRo.Config;
using ValdeRo.Constants;
using ValdeRo.Model.NH;
using Xunit;

namespace QuaratiaCloudMailerTemplates.Tests
{
    public class EmailServiceTests
    {
        /// <summary>
        /// Static and shared by the class, so one port is written into the configuration. Messages
        /// stay queued until a test clears or dequeues them.
        /// </summary>
        private static readonly SmtpSink Sink = new SmtpSink();

        static EmailServiceTests()
        {
            // Set in the static constructor, so it is in place before any test builds a sender.
            Environment.SetEnvironmentVariable("MANDRILL_OUTBOX", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "t_mandrill_outbox"));
            // The static field initializer runs before this body, so Sink.Port is already bound.
            // SmtpSsl is false because the sink speaks plain text.
            AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["EmailsEnabled"] = "true",
                ["EmailSenderAddress"] = "noreply@mail.test",
                ["EmailSender"] = "Quaratia",
                ["LastUsedHost"] = "mail.test",
                ["SmtpHost"] = "127.0.0.1",
                ["SmtpPort"] = Sink.Port.ToString(),
                ["SmtpSsl"] = "false",
                ["MandrillApiKey"] = "test-key",
            }).Build());
        }

        /// <summary>
        /// TSender picks the sender. The service, renderer and sender are singletons of one
        /// provider, as the hosts register them.
        /// </summary>
        private static IServiceProvider NewApp<TSender>() where TSender : class, IEmailSender
        {
            // As the emailer and the web server join them.
            var services = new ServiceCollection();
            services.AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = "Testing" });
            services.AddSingleton<IEmailSender, TSender>();
            services.AddSingleton<IEmailRenderer, EmailRenderer>();
            services.AddSingleton<IEmailService, EmailService>();
            // Registered in the same provider, which the digest check later passes to Unprotect.
            DataProtectionHelpers.AddQuaratiaDataProtection(services, true);
            return services.BuildServiceProvider();
        }

        private static readonly EmailContext Ctx = new EmailContext { SiteName = "Quaratia Test", HostUrl = "https://mail.test/", CdnUrl = "https://cdn.test/" };
        /// <summary>
        /// The sub-instance context: its host carries the "acme" prefix, and the expected texts of
        /// the sub-instance kinds contain it.
        /// </summary>
        private static readonly EmailContext SubCtx = new EmailContext { SiteName = "Quaratia Test", HostUrl = "https://acme.mail.test/", IsSubInstance = true, SubInstanceDomainPrefix = "acme", CdnUrl = "https://cdn.test/" };

        /// <summary>
        /// minutesAgo moves CreatedOn back; the digest test relies on this for ordering.
        /// </summary>
        private static NotificationModel Comment(string text, int minutesAgo)
        {
            // Stored as the server stores it, then read back as the emailer does.
            var evt = new NotificationEvent
            {
                ShortcutKey = new ShortcutKey { Name = "Checkout", Shortcut = "ABC123", Type = FileType.Prototype },
                SourceTypeId = NotificationSourceType.Discussion,
                CreatedOn = DateTime.UtcNow.AddMinutes(-minutesAgo),
                MessageShort = new NotificationMessage<DiscussionPayload>
                {
                    Action = NotificationAction.Created,
                    Message = text,
                    CreatorEmail = "ann@example.com",
                    Payload = new DiscussionPayload { DiscussionType = DiscussionType.Original, HostUrl = "https://mail.test/" }
                }.ToJson()
            };
            // The message is decoded from the event's stored JSON, so the model holds both the
            // event and the decoded message.
            return new NotificationModel { Event = evt, Message = evt.Decode() };
        }

        /// <summary>Each kind of e-mail, with a text that both of its bodies must show.</summary>
        private static List<(string Kind, Func<IEmailService, Task> Send, string Expected)> AllKinds() => new()
        {
            ("test", s => s.SendTestEmail("a@example.com", new SettingsTestEmailModel { SmtpHost = "127.0.0.1", SmtpPort = Sink.Port }, Ctx), "127.0.0.1:" + Sink.Port),
            ("reset", s => s.ResetPassword("a@example.com", new ResetPasswordModel { ResetPasswordUrl = "https://mail.test/reset/1" }, Ctx), "https://mail.test/reset/1"),
            ("reset sub", s => s.ResetPassword("a@example.com", new ResetPasswordModel { ResetPasswordUrl = "https://acme.mail.test/reset/2" }, SubCtx), "https://acme.mail.test/reset/2"),
            ("reset saml", s => s.ResetPasswordSaml("a@example.com", Ctx), "single sign-on"),
            ("subinstance", s => s.CreateSubinstance("a@example.com", new CreateSubInstanceModel(), SubCtx), "https://acme.mail.test/"),
            ("new account", s => s.AddNewAccount("a@example.com", new AddNewAccountModel { SenderName = "Bob", SetPasswordUrl = "https://mail.test/set/3" }, Ctx), "https://mail.test/set/3"),
            ("activation", s => s.MigrateWorkspacesAccountsNeedActivation("a@example.com", new MigrateWorkspacesAccountsNeedActivationModel { WorkspacesCount = 2, UsersToActivate = new[] { "carl@example.com" }, AccountSettingsUrl = "https://mail.test/accounts" }, Ctx), "carl@example.com"),
            ("public account", s => s.MigrateWorkspacesPublicAccountCreated("a@example.com", new MigrateWorkspacesPublicAccountCreatedModel { SenderName = "Bob", MovedWorkspaceNames = new[] { "Design team" }, ResetPasswordUrl = "https://mail.test/reset/4" }, Ctx), "https://mail.test/reset/4"),
            ("moved", s => s.MigrateWorkspacesMoved("a@example.com", new MigrateWorkspacesMovedModel { SenderName = "Bob", MovedWorkspaceNames = new List<string> { "Design team" }, MovedFrom = "old", MovedTo = "new", MovedToUrl = "https://new.mail.test/" }, Ctx), "https://new.mail.test/"),
            ("password", s => s.PasswordChanged("a@example.com", new PasswordChangedModel(), Ctx), "Quaratia Test was changed"),
            ("password sub", s => s.PasswordChanged("a@example.com", new PasswordChangedModel(), SubCtx), "acme was changed"),
            ("admin subinstance", s => s.AdminPanelCreateSubinstance("a@example.com", new AdminPanelCreateSubinstanceModel { SetPasswordUrl = "https://acme.mail.test/set/5" }, SubCtx), "https://acme.mail.test/set/5"),
            ("workspace", s => s.WorkspaceInvitation("a@example.com", new WorkspaceInvitationModel { SenderName = "Bob", WorkspaceName = "Design team", WorkspaceUrl = "https://mail.test/fs/6" }, Ctx), "https://mail.test/fs/6"),
            ("notification", s => s.Notification("a@example.com", Comment("Looks good", 1), Ctx), "Looks good"),
            ("digest", s => s.Notification("a@example.com", new NotificationsModel { IsDigest = true, Notifications = new List<NotificationModel> { Comment("Second", 1), Comment("First", 5) } }, Ctx), "https://mail.test/ABC123"),
            ("access request", s => s.RequestWorkspaceInvite("a@example.com", new WorkspaceInviteRequestedModel { SenderName = "Bob", WorkspaceName = "Design team", ProjectName = "Checkout", ProjectUrl = "https://mail.test/ABC123", WorkspaceUrl = "https://mail.test/fs/7" }, Ctx), "actions/execute?a=RequestWorkspaceAccess"),
            ("private request", s => s.RequestPrivateWorkspaceInvite("a@example.com", new WorkspaceInviteRequestedModel { SenderName = "Bob", WorkspaceName = "Design team", ProjectName = "Checkout", WorkspaceUrl = "https://mail.test/fs/8" }, Ctx), "https://mail.test/fs/8"),
            ("welcome", s => s.WelcomeEmail("a@example.com", new WelcomeEmailModel(), Ctx), "actions/execute?a=UnsubscribeAllProjects"),
            ("report", s => s.ReportPrototype("a@example.com", new ReportProrotypeEmailModel { Shortcut = "ABC123", Link = "https://evil.example/x" }, Ctx), "https://evil․example/x"),
            ("organization", s => s.OrganizationInvitation("a@example.com", new OrganizationInvitationModel { SenderName = "Bob", OrganizationName = "Acme", JoinOrganizationUrl = "https://mail.test/org/9" }, Ctx), "https://mail.test/org/9"),
            ("freemium", s => s.FreemiumLimitReached("a@example.com", new FreemiumLimitReachedEmailModel { Context = Ctx, Organization = new SubInstance { Name = "Acme" }, FileType = FileType.Document }, Ctx), "documents"),
        };

        [Fact]
        public async Task EveryKindIsRenderedToHtmlAndTextAndSent()
        {
            // Built once, so both passes send the same 21 kinds.
            var kinds = AllKinds();
            // The stub sender takes every message and sends none; only the settings test e-mail
            // goes out, over the SMTP settings it carries.
            var stubbed = NewApp<StubEmailSender>().GetRequiredService<IEmailService>();
            // First pass: with the stub sender, nothing but the settings test e-mail should reach
            // the sink.
            foreach (var kind in kinds)
            {
                await kind.Send(stubbed);
            }
            // Exactly one of the 21 sends arrives.
            Assert.Single(Sink.Messages);
            // Emptied so the second pass can pair each send with the next queued message.
            Sink.Messages.Clear();

            // The provider is kept because its data protection is needed to decode the digest
            // header.
            var app = NewApp<SmtpEmailSender>();
            var service = app.GetRequiredService<IEmailService>();
            foreach (var kind in kinds)
            {
                await kind.Send(service);
                // The sink queues a message before it replies, so once the awaited send returns,
                // its message is already there. The kind's name is the failure message.
                Assert.True(Sink.Messages.TryDequeue(out var message), kind.Kind);
                Assert.Equal("a@example.com", message.To.Mailboxes.Single().Address);
                Assert.False(string.IsNullOrEmpty(message.Subject), kind.Kind);
                Assert.Contains(kind.Expected, message.TextBody);
                // Decoded first, so entities such as &amp; in the HTML still match the plain
                // expected text.
                Assert.Contains(kind.Expected, WebUtility.HtmlDecode(message.HtmlBody));
                Assert.StartsWith("<!DOCTYPE html>", message.HtmlBody);

                // Only the digest gets the ordering and header checks below.
                if (kind.Kind == "digest")
                {
                    // Grouped by project, then oldest first; the subject follows the first in list order.
                    Assert.True(message.TextBody.IndexOf("First") < message.TextBody.IndexOf("Second"));
                    Assert.Equal("ann commented on Checkout", message.Subject);
                    // The unsubscribe header carries a link the application itself can read back.
                    var header = message.Headers["List-Unsubscribe"];
                    // The header value ends with '>'. The text after "&p=", with that bracket
                    // trimmed and then URL-decoded, is the protected payload.
                    var payload = WebUtility.UrlDecode(header.Substring(header.IndexOf("&p=") + 3).TrimEnd('>'));
                    // Unprotects with the same purpose and provider that the service used. The
                    // check only looks for the Action field with value 1 in the decoded JSON.
                    Assert.Contains("\"Action\":1", DataProtectionHelpers.Unprotect(payload, AxConstants.ActionExecutionProtectionPurpose, app));
                }
            }
        }

        [Fact]
        public async Task MandrillSenderHandsTheMessageOnAndFailsOnARefusedRecipient()
        {
            // Mandrill sender; nothing goes to the SMTP sink here.
            var service = NewApp<MandrillEmailSender>().GetRequiredService<IEmailService>();
            // Counts files before sending, or 0 if the folder does not exist yet. The folder lives
            // under the temp directory and can keep files from earlier runs.
            var before = System.IO.Directory.Exists(MandrillApi.OutboxFolder) ? System.IO.Directory.GetFiles(MandrillApi.OutboxFolder).Length : 0;
            await service.ResetPassword("a@example.com", new ResetPasswordModel { ResetPasswordUrl = "https://mail.test/reset/1" }, Ctx);
            // One successful send adds exactly one file.
            Assert.Equal(before + 1, System.IO.Directory.GetFiles(MandrillApi.OutboxFolder).Length);

            // An address the service refuses fails the send, naming the status and masking the address.
            var error = await Assert.ThrowsAnyAsync<Exception>(() => service.ResetPassword("bad@@example.com", new ResetPasswordModel(), Ctx));
            // The error names the returned status and masks the address, keeping only its first
            // letter before the @.
            Assert.Contains("Status: Invalid", error.Message);
            Assert.Contains("b***@", error.Message);
            // The failure is also tagged in Exception.Data under the "QuaratiaError" key.
            Assert.Equal("MandrilEmailSendFailed", error.Data["QuaratiaError"]);
        }
    }
}
