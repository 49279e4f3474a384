/*
 * Tests for accounts, sign-in, sessions, profiles, guests and the desktop app's sign-in, run over
 * HTTP against a shared ZalledorServer, plus a password-reset test against MailingZalledorServer,
 * which reads outgoing mail. Because the server is shared, NewUserAsync gives each test its own
 * random-address user with one common password. WithToken builds raw requests that carry a token
 * in the Authorization header, as the desktop app does, and UploadImage builds a PNG in memory for
 * profile uploads. The desktop-app tests also check that cached sign-in and key answers are handed
 * out once and are then gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace zalledor.Tests
{
    // Sign-up, sign-in and out, sessions, profile, guests and the desktop app's sign-in (user/*, gpi/*).
    public class UserJobsTests : IClassFixture<ZalledorServer>
    {
        private const string Password = "Us3r-Passw0rd!";
        private readonly ZalledorServer _Server;

        public UserJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        private async Task<string> NewUserAsync()
        {
            // A random 8-hex-digit local part keeps each address distinct on the shared server.
            var email = "u" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            await _Server.CreateUserAsync(email, Password);
            return email;
        }

        private static HttpRequestMessage WithToken(string path, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            // TryAddWithoutValidation stores the bare token as the whole header value, unparsed
            // and with no scheme.
            request.Headers.TryAddWithoutValidation("Authorization", token);
            return request;
        }

        [Fact]
        public async Task SignInSessionAndSignOut()
        {
            var email = await NewUserAsync();
            using var client = _Server.CreateClient();
            // A page that needs a session sends the browser to the login page, which returns to user/quaratiaauth.
            var after = _Server.BaseUrl + "/app/after";
            using var toLogin = await client.GetAsync("user/QuaratiaAuth?redirect=" + Uri.EscapeDataString(after));
            // The login redirect carries the return address in its redirect parameter; fetching
            // that address after login must return a script that goes on to the original page.
            var back = QueryHelpers.ParseQuery(toLogin.Headers.Location.Query)["redirect"].ToString();
            var login = await ZalledorServer.ExpectSuccess(client, "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", Password), ("clearPass", "true") });
            Assert.Contains("/user/setauth?tk=", login.Value<string>("redirecturl"));
            Assert.Contains($"window.location.replace(\"{after}\")", await client.GetStringAsync(back));
            var user = await ZalledorServer.GetJsonAsync(client, "user/GetUserInfo");
            Assert.Equal(email, user.Value<string>("userEmail"));
            var token = user.Value<string>("authToken");
            Assert.True((await ZalledorServer.GetJsonAsync(client, "user/CheckValidCookie")).Value<bool>("success"));

            var logout = await ZalledorServer.GetJsonAsync(client, "user/Logout?isAjax=true");
            Assert.True(logout.Value<bool>("success"));
            // With the session gone, GetUserInfo answers ErrorType 600 on this client.
            Assert.Equal(600, (await ZalledorServer.GetJsonAsync(client, "user/GetUserInfo")).Value<int>("ErrorType"));
            // The session ended on the server: the same token no longer signs in anywhere.
            using var reused = await _Server.CreateClient().SendAsync(WithToken("user/GetUserInfo", token));
            Assert.Equal(600, JObject.Parse(await reused.Content.ReadAsStringAsync()).Value<int>("ErrorType"));
        }

        [Fact]
        public async Task WrongPasswordsLockTheAccountAndSelfSignUpIsRefused()
        {
            var email = await NewUserAsync();
            using var client = _Server.CreateClient();
            // Each of the five wrong passwords gets the same combination message, which does not
            // say whether the address exists.
            for (var i = 0; i < 5; i++)
            {
                var wrong = await ZalledorServer.PostAsync(client, "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", "Wrong-" + i), ("clearPass", "true") });
                Assert.Equal("The email and password combination is not valid.", wrong.Value<string>("message"));
            }
            // A sixth try with the right password is still refused, so the lockout is in place by
            // the fifth failure.
            var locked = await ZalledorServer.PostAsync(client, "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", Password), ("clearPass", "true") });
            Assert.Equal("Too many failed sign in attempts. Please retry in 15 minute(s).", locked.Value<string>("message"));

            // On-prem only an admin adds accounts: web and desktop sign-up are refused (RpErrorTypes.CannotCreateUser).
            var web = await ZalledorServer.PostAsync(client, "user/Create", new[] { ("email", "self@example.com"), ("password", Password) });
            Assert.Equal("Cannot create user, please contact your System Administrator.", web.Value<string>("message"));
            var desktop = await ZalledorServer.PostAsync(client, "user/PostCreate", new[] { ("email", "self@example.com"), ("password", Password), ("clearPass", "true") });
            // The desktop route reports the refusal as a numeric ErrorType rather than a message.
            Assert.Equal(42, desktop.Value<int>("ErrorType"));
        }

        [Fact]
        public async Task PendingUserSignsUpWithAPasswordThatSignsIn()
        {
            // An account the admin added as pending is completed through user/Create; the password is stored as a sign-in takes it.
            var email = "p" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            // The admin client is disposed before the pending user completes sign-up on a fresh
            // anonymous client.
            using (var admin = await _Server.LoginAsAdminAsync())
            {
                await ZalledorServer.ExpectSuccess(admin, "admin/AddAccounts", new[]
                {
                    ("userEmails", email), ("useSaml", "false"), ("password", "Temp-Passw0rd!"), ("accessLevel", "3"),
                    ("quaratiaRpRole", "0"), ("pending", "true"), ("assignSeats", "false"), ("cloudRole", "1"),
                });
            }
            // user/Create succeeds here although self sign-up is refused elsewhere. The login on
            // the next line proves that the new password works, not the temporary one the admin
            // set.
            await ZalledorServer.ExpectSuccess(_Server.CreateClient(), "user/Create", new[] { ("email", email), ("password", Password) });
            (await _Server.LoginAsync(email, Password)).Dispose();
        }

        [Fact]
        public async Task GetOrCreateGivesNoResetLinkToAnAnonymousCaller()
        {
            var email = await NewUserAsync();
            // Marks the new user unverified directly in the database; exactly one row must change,
            // which confirms the address exists.
            await using (var connection = await _Server.OpenDbAsync())
            using (var unverified = new MySqlCommand("UPDATE valdero_User SET Verified = 0 WHERE Email = @email", connection))
            {
                unverified.Parameters.AddWithValue("@email", email);
                Assert.Equal(1, await unverified.ExecuteNonQueryAsync());
            }
            using var anonymous = _Server.CreateClient();
            var sso = await ZalledorServer.GetJsonAsync(anonymous, "user/GetOrCreate?email=" + Uri.EscapeDataString(email));
            // Even for an unverified account, an anonymous caller gets an empty verifyAccountUrl.
            Assert.Equal((email, ""), (sso.Value<string>("userEmail"), sso.Value<string>("verifyAccountUrl")));
        }

        [Fact]
        public async Task ChangeEmailAndPasswordNeedsTheCurrentPassword()
        {
            var email = await NewUserAsync();
            using var client = await _Server.LoginAsync(email, Password);
            var newEmail = "new-" + email;
            // A wrong current password stops the change; the expected message keeps its trailing
            // space.
            var wrong = await ZalledorServer.PostAsync(client, "user/ChangeAccountInfo", new[] { ("currentEmail", email), ("currentPassword", "Not-1t-at-all"), ("newEmail", newEmail), ("newPassword", "N3w-Passw0rd!") });
            Assert.Equal("Current password entered is incorrect. ", wrong.Value<string>("message"));

            var changed = await ZalledorServer.ExpectSuccess(client, "user/ChangeAccountInfo", new[] { ("currentEmail", email), ("currentPassword", Password), ("newEmail", newEmail), ("newPassword", "N3w-Passw0rd!") });
            Assert.Equal(newEmail, changed.Value<string>("userEmail"));
            Assert.Equal(newEmail, (await ZalledorServer.GetJsonAsync(client, "user/GetUserInfo")).Value<string>("userEmail"));
            (await _Server.LoginAsync(newEmail, "N3w-Passw0rd!")).Dispose();
            // After the change, the old address with the old password no longer signs in.
            var old = await ZalledorServer.PostAsync(_Server.CreateClient(), "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", Password), ("clearPass", "true") });
            Assert.False(old.Value<bool>("success"));
        }

        [Fact]
        public async Task ProfileNameBioAndImage()
        {
            using var client = await _Server.LoginAsync(await NewUserAsync(), Password);
            // The name is sent with surrounding spaces and read back trimmed.
            await ZalledorServer.ExpectSuccess(client, "user/UpdateUserProfileName", new[] { ("name", " Ada Lovelace ") });
            await ZalledorServer.ExpectSuccess(client, "user/UpdateUserProfileBio", new[] { ("bio", "Engines") });

            // 20px is below the 50px minimum; 80px passes, and that width is checked again on the
            // served image.
            var small = await UploadImage(client, 20);
            Assert.Equal("Image must be at least 50px by 50px.", small.Value<string>("message"));
            Assert.True((await UploadImage(client, 80)).Value<bool>("success"));

            var profile = await ZalledorServer.GetJsonAsync(client, "user/GetUserProfile");
            Assert.Equal("Ada Lovelace", profile.Value<string>("nickname"));
            Assert.Equal("Engines", profile.Value<string>("bio"));
            // gpi/... serves the stored image to anyone holding the signed link, nothing without it.
            var url = profile.Value<string>("profileImageUrl");
            using var image = await _Server.CreateClient().GetAsync(url);
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            Assert.Equal(80, Image.Load(await image.Content.ReadAsByteArrayAsync()).Width);
            // Keeps the path but replaces the query with token=0, so only the query's token
            // decides access.
            var forged = await _Server.CreateClient().GetStringAsync(url.Split('?')[0] + "?token=0");
            Assert.Contains("Not found", forged);
        }

        private static async Task<JObject> UploadImage(HttpClient client, int size)
        {
            using var png = new MemoryStream();
            using (var img = new Image<Rgba32>(size, size))
            {
                img.SaveAsPng(png);
            }
            // ToArray copies the whole buffer regardless of stream position, so no rewind is
            // needed after SaveAsPng.
            var file = new ByteArrayContent(png.ToArray());
            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            using var form = new MultipartFormDataContent { { file, "fileToUpload", "me.png" } };
            using var response = await client.PostAsync("user/UploadUserProfileImg", form);
            // The body is parsed whatever the status code, so callers check success or message
            // themselves.
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GuestLoginAndLogout()
        {
            using var guest = _Server.CreateClient();
            var login = await ZalledorServer.ExpectSuccess(guest, "user/GuestLogin", new[] { ("email", "guest@example.com") });
            Assert.Equal("guest@example.com", login["data"].Value<string>("userEmail"));
            var auth = await ZalledorServer.GetJsonAsync(guest, "user/VisitorAuth");
            // VisitorAuth on the same client returns the guest's user id, so the guest session is
            // carried by that client.
            Assert.Equal(login["data"].Value<string>("userId"), auth["data"].Value<string>("userId"));
            await ZalledorServer.ExpectSuccess(guest, "user/SetGuestLocalTimeZone", new[] { ("timeZone", "Europe/Berlin") });

            (await guest.GetAsync("user/GuestLogout")).Dispose();
            // After GuestLogout, the same client no longer passes VisitorAuth.
            Assert.False((await ZalledorServer.GetJsonAsync(guest, "user/VisitorAuth")).Value<bool>("success"));
            // An address that belongs to a member is refused as a visitor, with a prompt to sign
            // in.
            var member = await ZalledorServer.PostAsync(_Server.CreateClient(), "user/VisitorLogin", new[] { ("email", ZalledorServer.AdminEmail) });
            Assert.Equal("Hey there! Looks like you already have an account. Please sign in.", member.Value<string>("message"));
            var invalid = await ZalledorServer.PostAsync(_Server.CreateClient(), "user/VisitorLogin", new[] { ("email", "not-an-email") });
            Assert.False(invalid.Value<bool>("success"));
        }

        [Fact]
        public async Task DesktopAppSignsInThroughTheBrowser()
        {
            var email = await NewUserAsync();
            var requestId = Guid.NewGuid();
            using var browser = _Server.CreateClient();
            using var start = await browser.GetAsync($"user/RpWebLogin?r={requestId}&m=machine");
            // The redirect echoes the request id in "N" format (32 hex digits, no hyphens), keeps
            // m and adds rp=10.
            Assert.Equal($"{_Server.BaseUrl}/app/rp/signin?r={requestId:N}&m=machine&rp=10", start.Headers.Location.ToString());
            // The desktop app polls meanwhile; nothing is there until the user signs in in that browser.
            using var app = _Server.CreateClient();
            Assert.Equal("No cached response found.", (await ZalledorServer.GetJsonAsync(app, $"user/CheckRpWebLogin?requestId={requestId}")).Value<string>("message"));

            // rpRequestId ties this browser login to the desktop request waiting under the same
            // id.
            await ZalledorServer.ExpectSuccess(browser, "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", Password), ("clearPass", "true"), ("rpRequestId", requestId.ToString()) });
            var signedIn = await ZalledorServer.GetJsonAsync(app, $"user/CheckRpWebLogin?requestId={requestId}");
            Assert.Equal(email, signedIn.Value<string>("userEmail"));
            using var info = await app.SendAsync(WithToken("user/GetUserInfo", signedIn.Value<string>("authToken")));
            Assert.Equal(email, JObject.Parse(await info.Content.ReadAsStringAsync()).Value<string>("userEmail"));
            // The answer is handed out once; another browser cannot take the request over.
            Assert.False((await ZalledorServer.GetJsonAsync(app, $"user/CheckRpWebLogin?requestId={requestId}")).Value<bool>("success"));
            using var other = await _Server.CreateClient().GetAsync($"user/RpWebLogin?r={requestId}");
            Assert.Equal(HttpStatusCode.BadRequest, other.StatusCode);
        }

        [Fact]
        public async Task DesktopAppTokenCalls()
        {
            var email = await NewUserAsync();
            using var app = _Server.CreateClient();
            // This call takes the password as hashed by GetHashForClearPass, not in clear; a wrong
            // one yields ErrorType 4.
            var wrong = await ZalledorServer.PostAsync(app, "user/QuaratiaGetUserToken", new[] { ("email", email), ("password", ValdeRo.Model.NH.User.GetHashForClearPass("Wrong-1")) });
            Assert.Equal(4, wrong.Value<int>("ErrorType"));
            var token = (await ZalledorServer.ExpectSuccess(app, "user/QuaratiaGetUserToken", new[] { ("email", email), ("password", ValdeRo.Model.NH.User.GetHashForClearPass(Password)) })).Value<string>("AuthToken");

            // The app opens a web page signed in: QuaratiaAuthRedirect hands the page a one-use code, the page trades it for a token.
            using var redirect = await app.SendAsync(WithToken("user/QuaratiaAuthRedirect?redirect=" + Uri.EscapeDataString(_Server.BaseUrl + "/app/x"), token));
            // The one-use code arrives in the query of the Location header.
            var code = QueryHelpers.ParseQuery(redirect.Headers.Location.Query)["code"].ToString();
            using var page = _Server.CreateClient();
            // A second client with no session trades the code, so the code alone is enough to sign
            // in.
            var exchanged = await ZalledorServer.PostAsync(page, "user/ExchangeCodeForToken", new[] { ("code", code), ("staySignedIn", "true") });
            Assert.Equal(email, exchanged.Value<string>("userEmail"));
            // A code changed by one leading character is refused.
            Assert.Equal("Invalid code.", (await ZalledorServer.PostAsync(page, "user/ExchangeCodeForToken", new[] { ("code", "x" + code) })).Value<string>("message"));

            // RefreshAuth turns a token into the session cookies.
            using var refreshed = await page.PostAsync("user/RefreshAuth", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }));
            Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
            // The token must come back as a Set-Cookie header starting with "utoken=".
            Assert.Contains(refreshed.Headers.GetValues("Set-Cookie"), c => c.StartsWith("utoken="));
            using var bad = await page.PostAsync("user/RefreshAuth", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = "bad" }));
            Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
        }

        [Fact]
        public async Task DesktopAppKeyEntryRelaysTheAnswerOnce()
        {
            var requestId = Guid.NewGuid();
            using var browser = _Server.CreateClient();
            using var start = await browser.GetAsync($"user/RpEnterKey?r={requestId}&m=machine&k=KEY-1");
            // The browser is sent to the key page with k placed before m and rp=10 added.
            Assert.Equal($"{_Server.BaseUrl}/app/rp/key?r={requestId:N}&k=KEY-1&m=machine&rp=10", start.Headers.Location.ToString());

            // The browser stores a JSON answer under the request id, and the app's poll below
            // reads its message unchanged.
            using var cached = await browser.PostAsync("user/CacheLicenseResponse", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["requestId"] = requestId.ToString(), ["response"] = "{\"success\":false,\"message\":\"Invalid license key\"}",
            }));
            Assert.Equal(HttpStatusCode.OK, cached.StatusCode);
            using var app = _Server.CreateClient();
            Assert.Equal("Invalid license key", (await ZalledorServer.GetJsonAsync(app, $"user/CheckEnterKey?requestId={requestId}")).Value<string>("message"));
            // The second poll finds nothing, because reading the cached answer removed it.
            Assert.Equal("No cached response found.", (await ZalledorServer.GetJsonAsync(app, $"user/CheckEnterKey?requestId={requestId}")).Value<string>("message"));
        }
    }

    // Password reset by e-mail (SMTP sink): the mailed link's token sets a new password once.
    public class PasswordResetTests : IClassFixture<MailingZalledorServer>
    {
        private readonly MailingZalledorServer _Server;

        public PasswordResetTests(MailingZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ForgotPasswordMailsALinkThatSetsANewPasswordOnce()
        {
            using var client = _Server.CreateClient();
            // ForgotPassword succeeds with a message that does not say whether the account exists.
            var sent = await ZalledorServer.ExpectSuccess(client, "user/ForgotPassword", new[] { ("email", ZalledorServer.AdminEmail) });
            Assert.Equal($"If an account exists for {ZalledorServer.AdminEmail}, you will receive an email with instructions to reset your password.", sent.Value<string>("message"));
            var mail = await _Server.WaitForMailAsync(ZalledorServer.AdminEmail, "Reset password");
            // Captures the link up to the next whitespace; group 1 is the token, made of word
            // characters only.
            var link = Regex.Match(mail.TextBody, @"http\S*/app/resetpassword\?token=(\w+)\S*");
            // The link must start with the server's own base URL.
            Assert.StartsWith(_Server.BaseUrl, link.Value);
            var token = link.Groups[1].Value;

            var check = await ZalledorServer.ExpectSuccess(client, "user/ResetPasswordValidateToken", new[] { ("token", token) });
            Assert.Equal(ZalledorServer.AdminEmail, check["data"].Value<string>("Email"));
            // A weak password is refused without using up the token, so the same token still works
            // in the next call.
            var weak = await ZalledorServer.PostAsync(client, "user/ResetPassword", new[] { ("email", ZalledorServer.AdminEmail), ("token", token), ("newPassword", "weak") });
            Assert.StartsWith("Password must contain minimum 8 characters", weak.Value<string>("message"));
            await ZalledorServer.ExpectSuccess(client, "user/ResetPassword", new[] { ("email", ZalledorServer.AdminEmail), ("token", token), ("newPassword", "R3set-Passw0rd!") });
            // After a successful reset, the same token is refused.
            var again = await ZalledorServer.PostAsync(client, "user/ResetPassword", new[] { ("email", ZalledorServer.AdminEmail), ("token", token), ("newPassword", "Other-Passw0rd1") });
            Assert.Equal("Sorry. Please go to the Sign In page to request another reset.", again.Value<string>("message"));

            (await _Server.LoginAsync(ZalledorServer.AdminEmail, "R3set-Passw0rd!")).Dispose();
            // An unknown address gets the same answer and no mail.
            var unknown = await ZalledorServer.ExpectSuccess(client, "user/ForgotPassword", new[] { ("email", "nobody@example.com") });
            Assert.StartsWith("If an account exists for nobody@example.com", unknown.Value<string>("message"));
            // Every captured message is searched, and none may be addressed to the unknown
            // address.
            Assert.DoesNotContain(_Server.Mail.Messages, m => m.To.Mailboxes.Any(a => a.Address == "nobody@example.com"));
        }
    }
}
