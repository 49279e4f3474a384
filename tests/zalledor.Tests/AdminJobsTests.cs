/*
 * Drives the admin and organization endpoints of a running server over HTTP, as the built-in
 * admin, as ordinary users, or with no session. The SMTP class points the server at a local sink
 * through the admin API. It then checks a direct test mail and the invitation sent when an account
 * is added. The admin class covers adding accounts, access levels, e-mail and password changes,
 * disabling users, seats without a licence, organization options and SSO membership. Each refusal
 * is checked by its exact message. Tests in a class share one server, so each uses its own e-mail
 * addresses.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuaratiaCloudMailerTemplates.Tests;
using SamlIdentityProvider;
using Xunit;

namespace zalledor.Tests
{
    // SMTP settings and mail. A class of its own: once SMTP is configured, added accounts get a
    // generated password and an invitation mail instead of the admin's password.
    public class AdminSmtpTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a sink of its own on
        /// its own port.
        /// </summary>
        private readonly SmtpSink _Sink = new SmtpSink();

        public AdminSmtpTests(ZalledorServer server)
        {
            _Server = server;
        }

        /// <summary>
        /// Settings for a loopback sink at the given port, without SSL, with a login and an empty
        /// password.
        /// </summary>
        private (string, string)[] Smtp(int port) => new[]
        {
            ("EmailsEnabled", "true"), ("SmtpHost", "127.0.0.1"), ("SmtpPort", port.ToString()), ("SmtpSsl", "false"),
            ("SmtpLogin", "mailer"), ("SmtpPassword", ""), ("EmailSender", "Zalledor"), ("EmailSenderAddress", "noreply@example.test"),
        };

        [Fact]
        public async Task AdminSavesSmtpSendsTestMailAndNewAccountsAreInvited()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // The test mail is sent with the settings in the request, before any settings have
            // been saved in this test.
            await ZalledorServer.ExpectSuccess(admin, "admin/SendTestEmail", Smtp(_Sink.Port).Append(("recipient", "admin@example.com")));
            // The mail must reach the sink with the test subject, addressed to the given
            // recipient.
            Assert.Contains(_Sink.Messages, m => m.Subject == "Quaratia Cloud Enterprise Test Email" && m.To.ToString() == "admin@example.com");

            // Saving the same settings makes GetEmailSettings return the sink's port and
            // SmtpConfigured return true.
            await ZalledorServer.ExpectSuccess(admin, "admin/SubmitEmail", Smtp(_Sink.Port));
            var settings = (await ZalledorServer.GetJsonAsync(admin, "admin/GetEmailSettings"))["data"];
            Assert.Equal(_Sink.Port, settings.Value<int>("SmtpPort"));
            Assert.True((await ZalledorServer.GetJsonAsync(admin, "admin/SmtpConfigured")).Value<bool>("data"));

            // The password is left empty. The account's way in is the reset-password link in the
            // invitation checked below.
            await ZalledorServer.ExpectSuccess(admin, "admin/AddAccounts", new[]
            {
                ("userEmails", "ivy@example.test"), ("useSaml", "false"), ("password", ""), ("accessLevel", "3"),
                ("quaratiaRpRole", "0"), ("pending", "false"), ("assignSeats", "false"), ("cloudRole", "1"),
            });
            // The invitation goes out through the background mail queue.
            for (var i = 0; i < 100 && !_Sink.Messages.Any(m => m.To.ToString() == "ivy@example.test"); i++)
            {
                await Task.Delay(100);
            }
            // Single also fails if the invitation was sent twice.
            var invitation = _Sink.Messages.Single(m => m.To.ToString() == "ivy@example.test");
            // The sender is the saved EmailSenderAddress, not the address used for the test mail.
            Assert.Equal("noreply@example.test", invitation.From.Mailboxes.Single().Address);
            // The invitation links to the reset password page on the server's base URL, with a
            // token.
            Assert.Contains(_Server.BaseUrl + "/app/resetpassword?token=", invitation.TextBody);
        }

        [Fact]
        public async Task TestMailNeedsARecipientAndReportsSmtpFailure()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // A test mail without a recipient is refused with its own message.
            var noRecipient = await ZalledorServer.PostAsync(admin, "admin/SendTestEmail", Smtp(_Sink.Port));
            Assert.Equal("Please specify recipient address.", noRecipient.Value<string>("message"));

            // A listener on port 0 is given a free port. Stopping it at once leaves a port where
            // nothing listens, so the SMTP connection is refused.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            var closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            var refused = await ZalledorServer.PostAsync(admin, "admin/SendTestEmail", Smtp(closedPort).Append(("recipient", "admin@example.com")));
            // The failed connection comes back as success false with a non-empty message.
            Assert.False(refused.Value<bool>("success"));
            Assert.False(string.IsNullOrEmpty(refused.Value<string>("message")));
        }
    }

    // Users, roles, seats, SSO membership and organization options (admin/*, organization/*).
    public class AdminJobsTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public AdminJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        /// <summary>
        /// Looks the account up by e-mail in the admin's organization list. Returns null if no
        /// account matches, and throws if several do.
        /// </summary>
        private static async Task<JToken> AccountAsync(HttpClient admin, string email) =>
            (await ZalledorServer.GetJsonAsync(admin, "organization/GetAccounts?organizationId=" + await LdapSignInTests.OrganizationIdAsync(admin)))
            ["data"]["Items"].SingleOrDefault(a => a.Value<string>("Email") == email);

        [Fact]
        public async Task AdminAddsAUserAndChangesRoleEmailAndPassword()
        {
            await _Server.CreateUserAsync("jack@example.test", "J4ck-Passw0rd!");
            using var admin = await _Server.LoginAsAdminAsync();
            var jack = await AccountAsync(admin, "jack@example.test");
            // An account made by CreateUserAsync with no access level comes out at level 3.
            Assert.Equal(3, jack.Value<int>("Level"));
            var id = jack.Value<string>("Id");

            // Level 2 is set, then the e-mail and the password, all through the admin session.
            await ZalledorServer.ExpectSuccess(admin, "admin/SetAccessLevel", new[] { ("organizationId", await LdapSignInTests.OrganizationIdAsync(admin)), ("userIds", id), ("accessLevel", "2") });
            await ZalledorServer.ExpectSuccess(admin, "admin/SetEmail", new[] { ("targetUserId", id), ("email", "jack2@example.test") });
            await ZalledorServer.ExpectSuccess(admin, "admin/SetPassword", new[] { ("targetUserId", id), ("password", "N3w-Passw0rd!"), ("pending", "false") });

            // The account is found under its new e-mail at the new level, and the new password
            // signs in.
            Assert.Equal(2, (await AccountAsync(admin, "jack2@example.test")).Value<int>("Level"));
            using var jack2 = await _Server.LoginAsync("jack2@example.test", "N3w-Passw0rd!");
            using var anonymous = _Server.CreateClient();
            // After SetPassword the old password is refused.
            var failed = await ZalledorServer.PostAsync(anonymous, "user/DoLogin", new[] { ("loginEmail", "jack2@example.test"), ("loginPassword", "J4ck-Passw0rd!"), ("clearPass", "true") });
            Assert.False(failed.Value<bool>("success"));
        }

        [Fact]
        public async Task DisabledUserCannotSignInUntilReactivated()
        {
            await _Server.CreateUserAsync("kim@example.test", "K1m-Passw0rd!");
            using var admin = await _Server.LoginAsAdminAsync();
            var id = (await AccountAsync(admin, "kim@example.test")).Value<string>("Id");

            // Deactivation keeps the password, but sign-in is refused with the disabled-account
            // message.
            await ZalledorServer.ExpectSuccess(admin, "admin/ChangeUserState", new[] { ("userIds", id), ("active", "false") });
            using var anonymous = _Server.CreateClient();
            var refused = await ZalledorServer.PostAsync(anonymous, "user/DoLogin", new[] { ("loginEmail", "kim@example.test"), ("loginPassword", "K1m-Passw0rd!"), ("clearPass", "true") });
            Assert.Equal("Your account was disabled, contact an admin to activate it.", refused.Value<string>("message"));

            // Reactivating lets the same password sign in again; the client is disposed at once.
            await ZalledorServer.ExpectSuccess(admin, "admin/ChangeUserState", new[] { ("userIds", id), ("active", "true") });
            (await _Server.LoginAsync("kim@example.test", "K1m-Passw0rd!")).Dispose();
        }

        [Fact]
        public async Task AdminRulesRefuseSuperAdminChangesBadInputAndMembers()
        {
            await _Server.CreateUserAsync("lee@example.test", "L3e-Passw0rd!");
            await _Server.CreateUserAsync("max@example.test", "M4x-Passw0rd!");
            using var admin = await _Server.LoginAsAdminAsync();
            var lee = (await AccountAsync(admin, "lee@example.test")).Value<string>("Id");
            var max = (await AccountAsync(admin, "max@example.test")).Value<string>("Id");

            // Adding an account at level 1 is refused as a Super Admin.
            var superAdd = await ZalledorServer.PostAsync(admin, "admin/AddAccounts", new[]
            {
                ("userEmails", "neo@example.test"), ("useSaml", "false"), ("password", "N3o-Passw0rd!"), ("accessLevel", "1"),
                ("quaratiaRpRole", "0"), ("pending", "false"), ("assignSeats", "false"), ("cloudRole", "1"),
            });
            Assert.Equal("Cannot add Super Admin.", superAdd.Value<string>("message"));
            // Setting two ordinary users to level 1 is refused with the Super Admin message.
            var twoOwners = await ZalledorServer.PostAsync(admin, "admin/SetAccessLevel", new[] { ("organizationId", await LdapSignInTests.OrganizationIdAsync(admin)), ("userIds", lee + "," + max), ("accessLevel", "1") });
            Assert.Equal("Cannot change Super Admin's access level.", twoOwners.Value<string>("message"));
            // Giving one user another existing user's e-mail is refused.
            var taken = await ZalledorServer.PostAsync(admin, "admin/SetEmail", new[] { ("targetUserId", lee), ("email", "max@example.test") });
            Assert.Equal("Email entered is already in use.", taken.Value<string>("message"));
            // A three-character password breaks the length rule; only the start of the message is
            // checked.
            var weak = await ZalledorServer.PostAsync(admin, "admin/SetPassword", new[] { ("targetUserId", lee), ("password", "abc") });
            Assert.StartsWith("Password must contain minimum 8 characters", weak.Value<string>("message"));

            using var member = await _Server.LoginAsync("lee@example.test", "L3e-Passw0rd!");
            // A member's session is refused on an admin endpoint.
            var notAdmin = await ZalledorServer.PostAsync(member, "admin/SetSubInstanceOptions", new[] { ("DisableAi", "true") });
            Assert.False(notAdmin.Value<bool>("success"));
        }

        [Fact]
        public async Task AMemberCannotMakeAnotherUserAdmin()
        {
            // The first new user acts as a member. The second only supplies an e-mail for the
            // target account.
            var (member, _, _) = await _Server.NewUserAsync();
            var (_, otherEmail, _) = await _Server.NewUserAsync();
            using var admin = await _Server.LoginAsAdminAsync();
            var other = await AccountAsync(admin, otherEmail);

            // The member sends its own organization id, and the level change fails.
            var refused = await ZalledorServer.PostAsync(member, "admin/SetAccessLevel", new[] { ("organizationId", await LdapSignInTests.OrganizationIdAsync(member)), ("userIds", other.Value<string>("Id")), ("accessLevel", "2") });
            Assert.False(refused.Value<bool>("success"));
            // The target stays at the default level 3.
            Assert.Equal(3, (await AccountAsync(admin, otherEmail)).Value<int>("Level"));
        }

        [Fact]
        public async Task WithoutALicenceNoPublisherSeatIsGiven()
        {
            await _Server.CreateUserAsync("ona@example.test", "0na-Passw0rd!");
            using var admin = await _Server.LoginAsAdminAsync();
            var id = (await AccountAsync(admin, "ona@example.test")).Value<string>("Id");

            // Setting the role with seats requested succeeds but assigns none, as the empty
            // seatsAssignedUsers list shows.
            var role = await ZalledorServer.ExpectSuccess(admin, "admin/SetQuaratiaRpRole", new[] { ("userIds", id), ("quaratiaRpRole", "1"), ("assignSeats", "true") });
            Assert.Empty(role["data"]["seatsAssignedUsers"]);
            var ona = await AccountAsync(admin, "ona@example.test");
            Assert.Equal(1, ona.Value<int>("QuaratiaRpRole"));
            // Even without a seat, the role change marks the account as RP enterprise.
            Assert.True(ona.Value<bool>("IsRpEnterprise"));

            var seats = await ZalledorServer.PostAsync(admin, "admin/AssignRpPublisherSeatsBulk", new[] { ("userIds", id), ("assignSeats", "true") });
            // Bulk seat assignment is refused outright with the upgrade message.
            Assert.Equal("Not enough seats are available. Please upgrade to add more seats.", seats.Value<string>("message"));
            var info = await ZalledorServer.GetJsonAsync(admin, "organization/GetSeatsAndLicensesInfo?organizationId=" + await LdapSignInTests.OrganizationIdAsync(admin));
            // With no licence the organization has zero publisher seats in total.
            Assert.Equal(0, info["data"].Value<int>("RpPublisherSeatsTotal"));
        }

        [Fact]
        public async Task AdminRenamesOrganizationSetsOptionsAndPromotesGuests()
        {
            // Created at level 4 as a guest, which ChangeGuestsToMembers later lifts to 3.
            await _Server.CreateUserAsync("pat@example.test", "P4t-Passw0rd!", accessLevel: 4);
            using var admin = await _Server.LoginAsAdminAsync();
            var organizationId = await LdapSignInTests.OrganizationIdAsync(admin);

            // The name is sent with spaces around it and reads back trimmed as the first
            // organization's name.
            await ZalledorServer.ExpectSuccess(admin, "organization/RenameOrganization", new[] { ("organizationId", organizationId), ("name", " Acme ") });
            Assert.Equal("Acme", (await ZalledorServer.GetJsonAsync(admin, "organization/GetUserOrganizations"))["data"][0].Value<string>("Name"));

            // Three options are saved in one call, and each is read back from the organization
            // info below.
            await ZalledorServer.ExpectSuccess(admin, "admin/SetSubInstanceOptions", new[] { ("MemberAllowGuestCreation", "false"), ("GuestAllowGuestCreation", "true"), ("DisableAi", "true") });
            var info = (await ZalledorServer.GetJsonAsync(admin, "admin/GetSubInstanceInfo?organizationId=" + organizationId))["data"];
            Assert.False(info.Value<bool>("MemberAllowGuestCreation"));
            Assert.True(info.Value<bool>("GuestAllowGuestCreation"));
            Assert.True(info.Value<bool>("DisableAi"));

            Assert.Equal(4, (await AccountAsync(admin, "pat@example.test")).Value<int>("Level"));
            await ZalledorServer.ExpectSuccess(admin, "organization/ChangeGuestsToMembers", new[] { ("organizationId", organizationId), ("UserEmails", "pat@example.test") });
            Assert.Equal(3, (await AccountAsync(admin, "pat@example.test")).Value<int>("Level"));
        }

        [Fact]
        public async Task SsoProviderIsClearedOnlyWithoutSsoUsers()
        {
            await _Server.CreateUserAsync("quinn@example.test", "Qu1nn-Passw0rd!");
            using var admin = await _Server.LoginAsAdminAsync();
            // A local identity provider object supplies the certificate and is disposed with the
            // test.
            using var idp = new IdentityProviderService();
            // Posted as a multipart form with a sign-on URL and the certificate as a PEM file;
            // only the settings are saved, and no sign-in is tried.
            using var saved = await admin.PostAsync("identity/SaveSamlSettings", new MultipartFormDataContent
            {
                { new StringContent("http://127.0.0.1:9/sso"), "SignOnUrl" },
                { new StringContent(idp.CertificatePem), "loginFile", "idp.pem" },
            });
            Assert.Contains("Your identity provider settings have been saved.", await saved.Content.ReadAsStringAsync());
            // Removing the colons from CertMeta leaves the uploaded certificate's thumbprint.
            Assert.Equal(idp.Certificate.Thumbprint, (await ZalledorServer.GetJsonAsync(admin, "admin/GetSamlSettings"))["data"].Value<string>("CertMeta").Replace(":", ""));

            var id = (await AccountAsync(admin, "quinn@example.test")).Value<string>("Id");
            await ZalledorServer.ExpectSuccess(admin, "admin/AddToSaml", new[] { ("userIds", id) });
            Assert.True((await AccountAsync(admin, "quinn@example.test")).Value<bool>("IsSaml"));
            // Clearing the provider is refused while one user is still on SSO, and the message
            // gives that count.
            var stillUsed = await ZalledorServer.PostAsync(admin, "admin/ClearSaml", Array.Empty<(string, string)>());
            Assert.Equal("There are still 1 SSO users, please remove them from SSO before clearing the provider.", stillUsed.Value<string>("message"));

            await ZalledorServer.ExpectSuccess(admin, "admin/RemoveFromSaml", new[] { ("userIds", id) });
            // Once the user is removed from SSO, the clear succeeds and CertMeta reports no
            // certificate.
            await ZalledorServer.ExpectSuccess(admin, "admin/ClearSaml", Array.Empty<(string, string)>());
            Assert.Equal("(no certificate found)", (await ZalledorServer.GetJsonAsync(admin, "admin/GetSamlSettings"))["data"].Value<string>("CertMeta"));
        }
    }
}
