/*
 * Drives the running server over HTTP to check sign-in through an LDAP directory, the Active
 * Directory error path and SAML. Each class shares one ZalledorServer fixture. Tests sign in as
 * the admin, post settings forms, then sign in with a fresh client and prove a session exists by
 * calling fs/GetUserWorkspaces. The SAML class starts its own identity provider app in
 * InitializeAsync and points the server's SAML settings at it. Its tests then carry redirects,
 * query values and hidden form fields between the server and that provider by hand. Helpers at the
 * end look up organization and user ids through the admin client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using SamlIdentityProvider;
using Xunit;
using zalledor.Controllers;

namespace zalledor.Tests
{
    // Sign-in against the test directory (.ci/ldap: slapd on ldap://127.0.0.1:3890) and the
    // Windows-only Active Directory provider's error path.
    public class LdapSignInTests : IClassFixture<ZalledorServer>
    {
        /// <summary>
        /// GetLdapSettings returns this text in place of the saved admin password. The first test
        /// asserts that, then posts the same text back to TestLdapAuthentication and expects the
        /// directory search to succeed with it.
        /// </summary>
        private const string PasswordPlaceholder = "@@@__$$$__PLACEHOLDER__$$$__@@@";
        /// <summary>
        /// One server instance serves the whole class through IClassFixture, so settings saved by
        /// one test are what the next test finds.
        /// </summary>
        private readonly ZalledorServer _Server;

        public LdapSignInTests(ZalledorServer server)
        {
            _Server = server;
        }

        /// <summary>
        /// Fields shared by admin/SubmitLdap and admin/TestLdapAuthentication.
        /// allowCreate.ToString() sends "True" or "False". The directory DN asserted later,
        /// uid=…,ou=people,dc=example,dc=test, shows the login filling {0} in the filter under this
        /// template.
        /// </summary>
        private static List<(string, string)> LdapForm(string adminPassword = "admin-pass", bool allowCreate = true) => new()
        {
            ("AuthenticationProvider", "Ldap"), ("LdapHost", "127.0.0.1:3890"), ("LdapUserTemplate", "ou=people,dc=example,dc=test"),
            ("LdapUserFilter", "(uid={0})"), ("LdapUserEmailAttribute", "mail"), ("LdapAdminUser", "cn=admin,dc=example,dc=test"),
            ("LdapAdminPassword", adminPassword), ("LdapUseSSL", "false"), ("AllowLdapCreateNewAccountsAutomatically", allowCreate.ToString()),
        };

        // The web client sends the directory password in altPassword (clear text with clearPass).
        private static (string, string)[] DirectoryLogin(string login, string password) =>
            new[] { ("loginEmail", login), ("loginPassword", password), ("altPassword", password), ("clearPass", "true") };

        [Fact]
        public async Task AdminConfiguresLdapAndDirectoryUserSignsIn()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // The LDAP settings must be saved before the admin reads them back and before the
            // directory sign-in below, which depends on them.
            await ZalledorServer.ExpectSuccess(admin, "admin/SubmitLdap", LdapForm());
            var settings = (await ZalledorServer.GetJsonAsync(admin, "admin/GetLdapSettings"))["data"];
            Assert.Equal("127.0.0.1:3890", settings.Value<string>("LdapHost"));
            // The stored admin password is never returned; only the placeholder comes back.
            Assert.Equal(PasswordPlaceholder, settings.Value<string>("LdapAdminPassword"));

            // The placeholder stands for the saved admin password: without it the directory may not be searched.
            var test = await ZalledorServer.ExpectSuccess(admin, "admin/TestLdapAuthentication",
                LdapForm(settings.Value<string>("LdapAdminPassword")).Concat(new[] { ("login", "alice"), ("password", "alice-pass") }));
            // The message carries the DN the search found, which proves both the admin bind and
            // the uid filter worked.
            Assert.Contains("uid=alice,ou=people,dc=example,dc=test", test.Value<string>("message"));

            // alice has no account yet: the directory's yes creates it under her directory e-mail.
            using var alice = _Server.CreateClient();
            // The login is the bare directory uid, not an e-mail address.
            await ZalledorServer.ExpectSuccess(alice, "user/DoLogin", DirectoryLogin("alice", "alice-pass"));
            var workspaces = await ZalledorServer.GetJsonAsync(alice, "fs/GetUserWorkspaces");
            // Success here shows the client now holds a session from the directory sign-in; the
            // JSON is passed as the failure message.
            Assert.True(workspaces.Value<bool>("success"), workspaces.ToString());
            var accounts = await ZalledorServer.GetJsonAsync(admin, "organization/GetAccounts?organizationId=" + await OrganizationIdAsync(admin));
            // The new account's e-mail comes from the directory's mail attribute, as set by
            // LdapUserEmailAttribute.
            Assert.Contains(accounts["data"]["Items"], a => a.Value<string>("Email") == "alice@example.test");
        }

        [Fact]
        public async Task LdapRefusesWrongPasswordAndUnknownAccountsButNotTheLocalAdmin()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // Automatic account creation is off, so a correct directory password alone cannot
            // produce an account.
            await ZalledorServer.ExpectSuccess(admin, "admin/SubmitLdap", LdapForm(allowCreate: false));

            using var client = _Server.CreateClient();
            var wrong = await ZalledorServer.PostAsync(client, "user/DoLogin", DirectoryLogin("bob", "wrong"));
            // A rejected directory password gets the generic combination message.
            Assert.Equal("The user and password combination is not valid.", wrong.Value<string>("message"));
            // Right directory password, but no account and automatic accounts are off.
            var unknown = await ZalledorServer.PostAsync(client, "user/DoLogin", DirectoryLogin("bob", "bob-pass"));
            Assert.False(unknown.Value<bool>("success"), unknown.ToString());
            // A sign-in without the directory password (older client) is told to update.
            var old = await ZalledorServer.PostAsync(client, "user/DoLogin", new[] { ("loginEmail", "bob"), ("loginPassword", "bob-pass"), ("clearPass", "true") });
            // The request omits altPassword, which is what sets off the update message.
            Assert.Contains("needs to be updated", old.Value<string>("message"));

            // The super admin keeps the local password, and SAML cannot be set up beside LDAP.
            (await _Server.LoginAsAdminAsync()).Dispose();
            var saml = await ZalledorServer.PostAsync(admin, "identity/SaveSamlSettings", new[] { ("SignOnUrl", "http://127.0.0.1:9/sso") });
            // The earlier admin client is reused, so SaveSamlSettings is checked against the LDAP
            // configuration saved at the start of this test.
            Assert.Equal("SAML is not supported if Active Directory or LDAP authentication is enabled.", saml.Value<string>("message"));
        }

        [Fact]
        public async Task ActiveDirectoryIsRefusedOffWindows()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // This test presumes a non-Windows host; on Windows this call would not return the
            // refusal asserted below.
            var test = await ZalledorServer.PostAsync(admin, "admin/TestLdapAuthentication", new[]
            {
                ("AuthenticationProvider", "ActiveDirectory"), ("ActiveDirectoryServerName", "127.0.0.1"), ("login", "alice"), ("password", "alice-pass"),
            });
            Assert.False(test.Value<bool>("success"));
            Assert.Equal("Active Directory authentication is only supported on Windows.", test.Value<string>("message"));

            // The saved Active Directory settings are cleared first, so the provider switch below
            // cannot pass on configuration left over from another run.
            await ZalledorServer.ExpectSuccess(admin, "admin/ClearActiveDirectorySettings", Array.Empty<(string, string)>());
            var choose = await ZalledorServer.PostAsync(admin, "admin/SetAuthenticationProvider", new[] { ("authenticationProvider", "ActiveDirectory") });
            Assert.Equal("Active Directory configuration must be set", choose.Value<string>("message"));
        }

        /// <summary>
        /// Takes the first organization the admin belongs to; an empty list makes the indexer throw
        /// rather than return null.
        /// </summary>
        internal static async Task<string> OrganizationIdAsync(HttpClient admin) =>
            (await ZalledorServer.GetJsonAsync(admin, "organization/GetUserOrganizations"))["data"][0].Value<string>("Id");
    }

    // SAML sign-in (identity/Login, Consume, Logout) with the identity-provider stand-in hosted here.
    public class SamlSignInTests : IClassFixture<ZalledorServer>, IAsyncLifetime
    {
        private readonly ZalledorServer _Server;
        /// <summary>
        /// Holds the provider's users and sessions, so AddUser and IsSignedIn act on the same state
        /// the hosted app serves.
        /// </summary>
        private readonly IdentityProviderService _Idp = new IdentityProviderService();
        private WebApplication _IdpApp;
        private string _IdpUrl;

        public SamlSignInTests(ZalledorServer server)
        {
            _Server = server;
        }

        /// <summary>
        /// xUnit runs this before each test in the class, so each test gets a fresh provider app
        /// and freshly saved SAML settings.
        /// </summary>
        public async Task InitializeAsync()
        {
            // The server's appsettings.json (copied beside the tests) names a Kestrel endpoint; the command line wins.
            _IdpApp = SamlIdentityProvider.Program.Build(new[] { "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0" }, _Idp);
            await _IdpApp.StartAsync();
            _IdpUrl = _IdpApp.Urls.First();

            // The server's provider is this identity provider, with the certificate it signs with.
            using var admin = await _Server.LoginAsAdminAsync();
            using var idpClient = new HttpClient();
            // The certificate text is fetched from the provider and uploaded as the login file.
            // The server then checks responses against this provider's signing certificate.
            var content = new MultipartFormDataContent
            {
                { new StringContent(_IdpUrl + "/sso"), "SignOnUrl" },
                { new StringContent(_IdpUrl + "/slo"), "LogOutUrl" },
                { new StringContent(await idpClient.GetStringAsync(_IdpUrl + "/certificate")), "loginFile", "idp.pem" },
            };
            using var saved = await admin.PostAsync("identity/SaveSamlSettings", content);
            // The reply is matched as text, not parsed as JSON.
            Assert.Contains("Your identity provider settings have been saved.", await saved.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The app is disposed before the service it was built with, so nothing in the app still
        /// uses the service once it is released.
        /// </summary>
        public async Task DisposeAsync()
        {
            await _IdpApp.DisposeAsync();
            _Idp.Dispose();
        }

        [Fact]
        public async Task SsoUserSignsInThroughTheIdentityProviderAndOut()
        {
            // The user needs a local account first, because AddToSaml marks an existing account by
            // id.
            await _Server.CreateUserAsync("carol@example.test", "Car0l-Passw0rd!");
            using (var admin = await _Server.LoginAsAdminAsync())
            {
                var carolId = await UserIdAsync(admin, "carol@example.test");
                await ZalledorServer.ExpectSuccess(admin, "admin/AddToSaml", new[] { ("userIds", carolId) });
            }
            // The provider checks its own password, separate from the local one created above.
            _Idp.AddUser("carol@example.test", "carol-idp-pass");
            using var browser = _Server.CreateClient();

            // The local sign-in sends an SSO user to the identity provider.
            var login = await ZalledorServer.PostAsync(browser, "user/DoLogin", new[] { ("loginEmail", "carol@example.test"), ("loginPassword", "x"), ("clearPass", "true") });
            // For a SAML account the local password is not checked; the reply carries a redirect
            // URL to identity/login instead of a session.
            Assert.Contains("/identity/login?idp=", login.Value<string>("redirecturl"));

            // The server answers with a redirect whose Location is read directly, so the client
            // must not follow redirects itself.
            using var toIdp = await browser.GetAsync("identity/Login?user=carol%40example.test&redirect=" + Uri.EscapeDataString(_Server.BaseUrl + "/app"));
            var sso = toIdp.Headers.Location.ToString();
            Assert.StartsWith(_IdpUrl + "/sso?SAMLRequest=", sso);
            var query = System.Web.HttpUtility.ParseQueryString(new Uri(sso).Query);
            using var idpBrowser = new HttpClient();
            // The request and relay state are posted back with the provider credentials, as a
            // browser would submit the provider's login form.
            using var idpPage = await idpBrowser.PostAsync(_IdpUrl + "/sso", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["SAMLRequest"] = query["SAMLRequest"], ["RelayState"] = query["RelayState"], ["email"] = "carol@example.test", ["password"] = "carol-idp-pass",
            }));
            var form = await idpPage.Content.ReadAsStringAsync();

            // The provider's page is an auto-post form; its hidden SAMLResponse and RelayState are
            // sent on to Consume as a browser would.
            using var consumed = await browser.PostAsync("identity/Consume", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["SAMLResponse"] = HiddenValue(form, "SAMLResponse"), ["RelayState"] = HiddenValue(form, "RelayState"),
            }));
            var page = await consumed.Content.ReadAsStringAsync();
            // Consume answers with a meta refresh to user/setauth; the URL is HTML-decoded because
            // attribute text escapes characters such as &.
            var setAuth = WebUtility.HtmlDecode(Regex.Match(page, "content=\"0;url=([^\"]+)\"").Groups[1].Value);
            Assert.StartsWith(_Server.BaseUrl + "/user/setauth?tk=", setAuth);
            using var landed = await browser.GetAsync(setAuth);
            // setauth redirects to the redirect target given to identity/Login at the start,
            // carried through RelayState.
            Assert.Equal(_Server.BaseUrl + "/app", landed.Headers.Location?.ToString());
            var workspaces = await ZalledorServer.GetJsonAsync(browser, "fs/GetUserWorkspaces");
            Assert.True(workspaces.Value<bool>("success"), workspaces.ToString());
            Assert.True(_Idp.IsSignedIn("carol@example.test"));

            // Logging out ends the local session and sends the identity provider a LogoutRequest for it.
            using var logout = await browser.GetAsync("identity/Logout");
            // Logout redirects to the provider's single logout URL with a SAMLRequest built for
            // the session just ended.
            var slo = logout.Headers.Location.ToString();
            Assert.StartsWith(_IdpUrl + "/slo?SAMLRequest=", slo);
            // Following that URL ends exactly one provider session, so IsSignedIn turns false.
            Assert.Contains("1 session(s) ended", await idpBrowser.GetStringAsync(slo));
            Assert.False(_Idp.IsSignedIn("carol@example.test"));
            // The same call that succeeded before logout now reports ErrorType 600.
            Assert.Equal(600, (await ZalledorServer.GetJsonAsync(browser, "fs/GetUserWorkspaces")).Value<int>("ErrorType"));
        }

        [Fact]
        public async Task ConsumeRefusesUnreadableAndForeignlySignedResponses()
        {
            await _Server.CreateUserAsync("dan@example.test", "D4n-Passw0rd!");
            using (var admin = await _Server.LoginAsAdminAsync())
            {
                await ZalledorServer.ExpectSuccess(admin, "admin/AddToSaml", new[] { ("userIds", await UserIdAsync(admin, "dan@example.test")) });
            }
            using var browser = _Server.CreateClient();
            // Base64 that does not decode to XML yields NoSamlToken.
            Assert.Equal(SamlError.NoSamlToken, await ConsumeErrorAsync(browser, Convert.ToBase64String("not xml"u8.ToArray())));

            // A second provider with its own signing key, unknown to the server.
            using var other = new IdentityProviderService();
            // The AuthnRequest comes from the server itself, so the foreign response differs from
            // a valid one only in its signature.
            var request = other.ReadAuthnRequest(await AuthnRequestAsync(browser, "user=dan%40example.test"));
            Assert.Equal(SamlError.InvalidSignature, await ConsumeErrorAsync(browser, other.SignOn(request, "dan@example.test", "http://other")));
            var error = await browser.GetStringAsync("identity/samlerror?errorId=" + (int)SamlError.InvalidSignature);
            Assert.Contains("Invalid signature", error);
            // A refused response leaves the browser without a session.
            Assert.Equal(600, (await ZalledorServer.GetJsonAsync(browser, "fs/GetUserWorkspaces")).Value<int>("ErrorType"));
        }

        [Fact]
        public async Task UnknownUserGetsAnAccountOnlyWhenTheProviderAllowsIt()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // LogOnLink is used as the idp query value, which starts a sign-in without naming a
            // user.
            var idpName = (await ZalledorServer.GetJsonAsync(admin, "admin/GetSamlSettings"))["data"].Value<string>("LogOnLink");
            using var browser = _Server.CreateClient();

            await ZalledorServer.ExpectSuccess(admin, "identity/UpdateAllowCreateNewAccountsAutomatically", new[] { ("allow", "false") });
            var request = _Idp.ReadAuthnRequest(await AuthnRequestAsync(browser, "idp=" + idpName));
            // This address has no account, and with creation off Consume redirects to the NoUser
            // error.
            Assert.Equal(SamlError.NoUser, await ConsumeErrorAsync(browser, _Idp.SignOn(request, "erin@example.test", _IdpUrl)));

            await ZalledorServer.ExpectSuccess(admin, "identity/UpdateAllowCreateNewAccountsAutomatically", new[] { ("allow", "true") });
            request = _Idp.ReadAuthnRequest(await AuthnRequestAsync(browser, "idp=" + idpName));
            // Same request flow with creation on; no RelayState is sent and the reply is 200 OK
            // rather than a redirect.
            using var consumed = await browser.PostAsync("identity/Consume", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = _Idp.SignOn(request, "erin@example.test", _IdpUrl) }));
            Assert.Equal(HttpStatusCode.OK, consumed.StatusCode);
            Assert.True((await ZalledorServer.GetJsonAsync(browser, "fs/GetUserWorkspaces")).Value<bool>("success"));
            var accounts = await ZalledorServer.GetJsonAsync(admin, "organization/GetAccounts?organizationId=" + await LdapSignInTests.OrganizationIdAsync(admin));
            // The account created from the assertion is flagged IsSaml; Single also fails if two
            // accounts share the address.
            Assert.True(accounts["data"]["Items"].Single(a => a.Value<string>("Email") == "erin@example.test").Value<bool>("IsSaml"));
        }

        /// <summary>
        /// Returns the SAMLRequest value from the Location of identity/Login's redirect. A reply
        /// with no Location throws here.
        /// </summary>
        private static async Task<string> AuthnRequestAsync(HttpClient browser, string query)
        {
            using var toIdp = await browser.GetAsync("identity/Login?" + query);
            return System.Web.HttpUtility.ParseQueryString(toIdp.Headers.Location.Query)["SAMLRequest"];
        }

        /// <summary>
        /// Posts a response to Consume and returns the error id from its redirect. Without a
        /// redirect, the status and body become the asserted string, so a failure shows what came
        /// back.
        /// </summary>
        private static async Task<SamlError> ConsumeErrorAsync(HttpClient browser, string samlResponse)
        {
            using var consumed = await browser.PostAsync("identity/Consume", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = samlResponse }));
            var location = consumed.Headers.Location?.ToString() ?? $"{(int)consumed.StatusCode}: {await consumed.Content.ReadAsStringAsync()}";
            Assert.Contains("/identity/samlerror?errorId=", location);
            // The id is everything after the first '='. For …/identity/samlerror?errorId=4 this
            // gives "4", so it relies on errorId being the first '=' in the URL.
            return (SamlError)int.Parse(location.Substring(location.IndexOf('=') + 1));
        }

        /// <summary>
        /// Expects double-quoted name then value in that order; no match yields an empty string.
        /// </summary>
        private static string HiddenValue(string html, string name) =>
            WebUtility.HtmlDecode(Regex.Match(html, $"name=\"{name}\" value=\"([^\"]*)\"").Groups[1].Value);

        /// <summary>
        /// Finds the id of the account with this e-mail in the admin's first organization; Single
        /// throws on zero or several matches.
        /// </summary>
        internal static async Task<string> UserIdAsync(HttpClient admin, string email)
        {
            var accounts = await ZalledorServer.GetJsonAsync(admin, "organization/GetAccounts?organizationId=" + await LdapSignInTests.OrganizationIdAsync(admin));
            return accounts["data"]["Items"].Single(a => a.Value<string>("Email") == email).Value<string>("Id");
        }
    }
}
