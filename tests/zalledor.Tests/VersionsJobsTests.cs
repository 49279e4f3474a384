using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using zalledor.Utils;

namespace zalledor.Tests
{
    /// <summary>
    /// Team projects: the generate request a commit ends with goes to a generator host on a loopback port where nothing
    /// listens, so it fails and is logged (ForwardGenerateRequest) and the commit itself stands.
    /// </summary>
    public class TeamProjectServer : ZalledorServer
    {
        /// <summary>
        /// This argument is added to the server's start-up arguments. Because VersionsJobsTests
        /// takes this fixture through IClassFixture, all of its tests run against one server
        /// started with it.
        /// </summary>
        protected override IEnumerable<string> ExtraArguments => new[] { "--GeneratorHost=http://127.0.0.1:1" };
    }

    /// <summary>
    /// The desktop app's side of versions/*: it signs in with user/QuaratiaGetUserToken (the client's password hash)
    /// and posts forms with its token and an RP user agent.
    /// </summary>
    public static class DesktopApp
    {
        /// <summary>
        /// The part before the bar names the app and the part after it the build. The licence test
        /// sends a variant whose name part includes "Enterprise".
        /// </summary>
        public const string UserAgent = "Quaratia RP 10|10.0.0.3900";
        /// <summary>
        /// The key of a marker file whose name holds a build number. Commits send it alongside the
        /// page bundles, and it is checked again in the downloaded archive and in revert results.
        /// </summary>
        public const string VersionKey = "10.0.0.3900.version";

        /// <summary>
        /// Each call makes a new client, and the caller owns it. The header is added with
        /// TryAddWithoutValidation, so the value is sent as it stands without the typed User-Agent
        /// parsing. Only the password's hash from GetHashForClearPass goes over the wire. If the
        /// answer's success is false, the assertion fails with the whole answer as its message.
        /// </summary>
        public static async Task<(HttpClient Client, string Token)> SignInAsync(ZalledorServer server, string email, string password, string userAgent = UserAgent)
        {
            var client = server.CreateClient();
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
            var answer = await ZalledorServer.PostAsync(client, "user/QuaratiaGetUserToken",
                new[] { ("email", email), ("password", ValdeRo.Model.NH.User.GetHashForClearPass(password)) });
            Assert.True(answer.Value<bool>("success"), answer.ToString());
            return (client, answer.Value<string>("AuthToken"));
        }

        /// <summary>
        /// The token is appended after the caller's fields, so callers never pass it themselves.
        /// </summary>
        public static Task<JObject> Versions(HttpClient client, string token, string action, params (string, string)[] form)
            => ZalledorServer.PostAsync(client, "versions/" + action, form.Append(("token", token)));

        /// <summary>A page bundle as the desktop app uploads it: a compact archive of the page's parts.</summary>
        public static byte[] Bundle(params (string Path, string Content)[] parts)
        {
            // The header lists each part with its byte offset in the body. Each offset is the
            // running sum of ITEM_RESERVED_SPACE plus the UTF-8 byte count of every earlier part.
            // For ("page.json", "{}") followed by a second part, the offsets are 0 and
            // ITEM_RESERVED_SPACE + 2.
            var items = new List<(string, long)>();
            long offset = 0;
            foreach (var (path, content) in parts)
            {
                items.Add((path, offset));
                // The count uses UTF-8 bytes, not characters, so it matches the bytes that
                // GetBytes writes into the body below.
                offset += CompactArchiveWriter.ITEM_RESERVED_SPACE + Encoding.UTF8.GetByteCount(content);
            }
            using var archive = new MemoryStream();
            // The header must be written before the body, and the body streams must follow the
            // same order as the offsets. Wait() blocks because this helper is synchronous.
            CompactArchiveWriter.SaveHeaderToStream(archive, CompactArchiveWriter.GetHeader(items)).Wait();
            CompactArchiveWriter.SaveBodyToStream(archive, parts.Select(p => (Stream)new MemoryStream(Encoding.UTF8.GetBytes(p.Content)))).Wait();
            return archive.ToArray();
        }

        /// <summary>Pre-uploads the files (multipart s3Key_i + file) and commits them; returns the commit's answer.</summary>
        public static async Task<JObject> CommitAsync(HttpClient client, string token, string shortcut, int clientRevision, string message,
            IEnumerable<(string Key, byte[] Data)> files, params (string, string)[] extra)
        {
            // The multipart form carries the token and the shortcut once. After that, each file i
            // adds a field s3Key_i holding its pre-upload key and a field file{i} holding its
            // bytes.
            var upload = new MultipartFormDataContent { { new StringContent(token), "token" }, { new StringContent(shortcut), "shortcut" } };
            var keyInfos = new List<(string, string)>();
            var i = 0;
            foreach (var (key, data) in files)
            {
                // A fresh GUID per file keeps pre-upload keys distinct, even across repeated
                // commits to the same shortcut.
                var preUploadKey = $"pre/{shortcut}/{Guid.NewGuid():N}";
                upload.Add(new StringContent(preUploadKey), $"s3Key_{i}");
                upload.Add(new ByteArrayContent(data), $"file{i}", $"file{i}");
                // One serializedKeyInfos field is repeated per file. Each ties the file's real key
                // and the client revision to the pre-upload key it was uploaded under.
                keyInfos.Add(("serializedKeyInfos", JsonConvert.SerializeObject(new { Key = key, Revision = clientRevision, PreUploadKey = preUploadKey })));
                i++;
            }
            using (var response = await client.PostAsync("versions/PreUpload", upload))
            {
                // This checks the raw JSON text, so it depends on the answer being written with no
                // space after the colon.
                Assert.Contains("\"success\":true", await response.Content.ReadAsStringAsync());
            }
            // The commit form holds the key infos first, then the caller's extra fields, then
            // shortcut, message, clientRevision and a fixed rpVersion. Versions adds the token
            // last.
            return await Versions(client, token, "Commit", keyInfos.Concat(extra).Concat(new[]
            {
                ("shortcut", shortcut), ("message", message), ("clientRevision", clientRevision.ToString()), ("rpVersion", "3900"),
            }).ToArray());
        }
    }

    // Team projects from the desktop app (versions/*), with the licence rule they apply.
    public class VersionsJobsTests : IClassFixture<TeamProjectServer>
    {
        /// <summary>
        /// This id is used as the package id for locks and as the folder prefix of the bundle key,
        /// PageId + "/bundle".
        /// </summary>
        private const string PageId = "11111111111111111111111111111111";
        private readonly TeamProjectServer _Server;

        public VersionsJobsTests(TeamProjectServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task DesktopAppLocksCommitsAndReadsBackATeamProject()
        {
            var (app, token) = await DesktopApp.SignInAsync(_Server, ZalledorServer.AdminEmail, ZalledorServer.AdminPassword);
            var shortcut = (await DesktopApp.Versions(app, token, "Create", ("projectName", "Team One"), ("rpVersion", "10.0.0.3900"))).Value<string>("Payload");

            // Locks are taken at revision 0, before any commit. The Payload maps each requested
            // package id to a lock id, which UnLockFiles needs later as dBIds.
            var locks = await DesktopApp.Versions(app, token, "LockFiles", ("shortcut", shortcut), ("revision", "0"), ("force", "false"), ("pkgIds", PageId));
            var lockId = locks["Payload"].Value<string>(PageId);

            var bundle = DesktopApp.Bundle(("page.json", "{\"name\":\"Home\"}"), ("styles/page.css", "body{}"));
            // The commit is made at client revision 0 with the version marker and the two-part
            // bundle, and asks for the lock to be released.
            var commit = await DesktopApp.CommitAsync(app, token, shortcut, 0, "First version",
                new[] { (DesktopApp.VersionKey, Encoding.UTF8.GetBytes("10.0.0.3900")), (PageId + "/bundle", bundle) },
                ("releaseLock", "true"), ("fileVersion", "10.0.0.3900"), ("newMajorVersion", "10"));
            Assert.True(commit.Value<bool>("success"), commit + _Server.Output);
            Assert.Equal(1, commit["Payload"].Value<int>("Revision"));

            // The history from startRev 0 to endRev -1 holds exactly one entry here, the commit
            // just made.
            var history = await DesktopApp.Versions(app, token, "GetHistory", ("shortcut", shortcut), ("startRev", "0"), ("endRev", "-1"));
            Assert.Equal("First version", history["Payload"].Single().Value<string>("commitMsg"));

            // The URL returned for revision 1 is fetched with the same client, and the bytes must
            // equal the uploaded bundle exactly.
            var url = (await DesktopApp.Versions(app, token, "GetUrlForFile", ("shortcut", shortcut), ("revision", "1"), ("fileKey", PageId + "/bundle"))).Value<string>("Payload");
            Assert.Equal(bundle, await app.GetByteArrayAsync(url));

            // Unlocking by package id and lock id answers true even though the commit asked for
            // the lock to be released. GetStatus then shows no locks at all.
            Assert.True((await DesktopApp.Versions(app, token, "UnLockFiles", ("shortcut", shortcut), ("force", "false"), ("pkgIds", PageId), ("dBIds", lockId))).Value<bool>("Payload"));
            var status = await DesktopApp.Versions(app, token, "GetStatus", ("shortcut", shortcut));
            Assert.Empty(status["Payload"]["lockInfo"]);

            // The browser downloads the whole revision as one .rp archive: the bundle's parts under the page's folder.
            using var browser = await _Server.LoginAsAdminAsync();
            using var download = await browser.GetAsync($"versions/DownloadRevision?shortcut={shortcut}");
            // The download name is built from the project name and the revision, which gives "Team
            // One-Rev1.rp" here.
            Assert.Equal("Team One-Rev1.rp", download.Content.Headers.ContentDisposition.FileNameStar);
            var (header, _, version) = await CompactArchiveReader.LoadHeader(await download.Content.ReadAsStreamAsync());
            // The archive's version pair (10, 0) matches the newMajorVersion 10 sent with the
            // commit.
            Assert.Equal(((byte)10, (byte)0), version);
            // Of the bundle's two parts, only page.json is a direct part of the page's folder
            // node. styles/page.css is not among that folder's parts.
            Assert.Equal(new[] { "page.json" }, header.root.children[PageId].parts.Keys);
            // The version marker is a part of the archive's root node, not of any page folder.
            Assert.Contains(DesktopApp.VersionKey, header.root.parts.Keys);
        }

        [Fact]
        public async Task RevertGoesBackToTheRevisionBeforeAMajorUpgradeOnce()
        {
            var (app, token) = await DesktopApp.SignInAsync(_Server, ZalledorServer.AdminEmail, ZalledorServer.AdminPassword);
            var shortcut = (await DesktopApp.Versions(app, token, "Create", ("projectName", "Upgraded"), ("rpVersion", "10.0.0.3900"))).Value<string>("Payload");
            // The same page key and bundle are committed in revision 1 and expected back after the
            // revert.
            var page = (PageId + "/bundle", DesktopApp.Bundle(("page.json", "{}")));
            await DesktopApp.CommitAsync(app, token, shortcut, 0, "RP 10", new[] { (DesktopApp.VersionKey, new byte[] { 1 }), page }, ("newMajorVersion", "10"));
            // Revision 2 upgrades to major version 11. It adds an 11 marker and deletes the 10
            // marker through deletedKeys, so the bundle is the only key carried over.
            var upgrade = await DesktopApp.CommitAsync(app, token, shortcut, 1, "RP 11", new[] { ("11.0.0.4100.version", new byte[] { 2 }) },
                ("newMajorVersion", "11"), ("fileVersion", "11.0.0"), ("deletedKeys", DesktopApp.VersionKey));
            Assert.Equal(2, upgrade["Payload"].Value<int>("Revision"));

            using var browser = await _Server.LoginAsAdminAsync();
            // The revert is made from a browser session, not with the desktop token. It adds
            // revision 3 instead of removing revision 2.
            var reverted = await ZalledorServer.PostAsync(browser, "versions/Revert", new[] { ("shortcut", shortcut), ("toRevision", "1") });
            Assert.Equal(3, reverted["Payload"].Value<int>("Revision"));
            // Revision 3 holds the 10 marker and the bundle again, without the 11 marker. With
            // default ordering, "10.0…" sorts before "1111…" because the second characters are '0'
            // and '1'.
            Assert.Equal(new[] { DesktopApp.VersionKey, PageId + "/bundle" }, ((JObject)reverted["Payload"]["KeyInfos"]).Properties().Select(p => p.Name).OrderBy(k => k));
            var history = await DesktopApp.Versions(app, token, "GetHistory", ("shortcut", shortcut), ("startRev", "0"), ("endRev", "-1"));
            Assert.Equal("Reverted to 1", history["Payload"].Last().Value<string>("commitMsg"));

            // A second revert to the same pre-upgrade revision is refused, and the message names
            // RP 10.
            var again = await ZalledorServer.PostAsync(browser, "versions/Revert", new[] { ("shortcut", shortcut), ("toRevision", "1") });
            Assert.Equal("Prototype has already been reverted to RP 10.", again.Value<string>("message"));
            // Revision 3 exists, since it is the revert itself, yet asking to revert to it is
            // answered as not found.
            var missing = await ZalledorServer.PostAsync(browser, "versions/Revert", new[] { ("shortcut", shortcut), ("toRevision", "3") });
            Assert.Equal("Provided revision version is not found.", missing.Value<string>("message"));
        }

        // Without a licence key every RP publisher is on the on-prem trial; once it has run out, team projects are
        // refused, unless the desktop app itself is an Enterprise edition: its Create whitelists the user.
        [Fact]
        public async Task ExpiredTrialIsRefusedUntilAnEnterpriseDesktopAppCreatesAProject()
        {
            using (var admin = await _Server.LoginAsAdminAsync())
            {
                // The publisher is added with assignSeats false, so she holds no seat. Her licence
                // then depends on the trial.
                await ZalledorServer.ExpectSuccess(admin, "admin/AddAccounts", new[]
                {
                    ("userEmails", "publisher@example.com"), ("useSaml", "false"), ("password", ZalledorServer.AdminPassword), ("accessLevel", "3"),
                    ("quaratiaRpRole", "1"), ("pending", "false"), ("assignSeats", "false"), ("cloudRole", "1"),
                });
            }
            // An ordinary user with no RP role, used for the first refusal below.
            await _Server.CreateUserAsync("viewer@example.com", ZalledorServer.AdminPassword);
            // Her own workspace is made when she first lists her workspaces; Create puts projects there by default.
            using (var web = await _Server.LoginAsync("publisher@example.com", ZalledorServer.AdminPassword))
            {
                await ZalledorServer.GetJsonAsync(web, "fs/GetUserWorkspaces");
            }
            await using (var connection = await _Server.OpenDbAsync())
            {
                // Moving TrialStartDate back 61 days puts the publisher's trial past its end,
                // which the refusals below rely on.
                using var command = new MySqlCommand("UPDATE valdero_User SET TrialStartDate = @start WHERE Email = 'publisher@example.com'", connection);
                command.Parameters.AddWithValue("@start", DateTime.UtcNow.AddDays(-61));
                // Exactly one row must change. That confirms the email matched and the date really
                // moved.
                Assert.Equal(1, await command.ExecuteNonQueryAsync());
            }

            var (viewer, viewerToken) = await DesktopApp.SignInAsync(_Server, "viewer@example.com", ZalledorServer.AdminPassword);
            // The viewer gets NoPermissionToAccess, not the licence error the publisher gets.
            Assert.Equal((int)ValdeRo.Shared.Models.RpErrorTypes.NoPermissionToAccess,
                (await DesktopApp.Versions(viewer, viewerToken, "Create", ("projectName", "Nope"))).Value<int>("ErrorType"));

            var (app, token) = await DesktopApp.SignInAsync(_Server, "publisher@example.com", ZalledorServer.AdminPassword);
            var refused = await DesktopApp.Versions(app, token, "Create", ("projectName", "Refused"));
            // The publisher with the ordinary user agent is refused with LicenseAuditFailed. The
            // message must start with the seat notice.
            Assert.Equal((int)ValdeRo.Shared.Models.RpErrorTypes.LicenseAuditFailed, refused.Value<int>("ErrorType"));
            Assert.StartsWith("Your account needs an RP Publisher seat", refused.Value<string>("message"));

            // The same user signs in again, but with an Enterprise user agent. That gives a second
            // client and token.
            var (enterprise, enterpriseToken) = await DesktopApp.SignInAsync(_Server, "publisher@example.com", ZalledorServer.AdminPassword, "Quaratia RP 10 Enterprise|10.0.0.3900");
            var created = await DesktopApp.Versions(enterprise, enterpriseToken, "Create", ("projectName", "Enterprise"));
            Assert.True(created.Value<bool>("success"), created.ToString());
            // After the Enterprise Create, the first client, with its ordinary user agent and
            // older token, can lock files on the new project. This shows the whitelisting belongs
            // to the user.
            var locked = await DesktopApp.Versions(app, token, "LockFiles", ("shortcut", created.Value<string>("Payload")), ("revision", "0"), ("pkgIds", PageId));
            Assert.True(locked.Value<bool>("success"), locked.ToString());
        }

        // A user just added by the admin has no default workspace until she lists her workspaces: Create without a folder
        // makes it and puts the project there.
        [Fact]
        public async Task FreshlyAddedUserCreatesATeamProjectWithoutAFolder()
        {
            using (var admin = await _Server.LoginAsAdminAsync())
            {
                await ZalledorServer.ExpectSuccess(admin, "admin/AddAccounts", new[]
                {
                    ("userEmails", "fresh@example.com"), ("useSaml", "false"), ("password", ZalledorServer.AdminPassword), ("accessLevel", "3"),
                    ("quaratiaRpRole", "1"), ("pending", "false"), ("assignSeats", "false"), ("cloudRole", "1"),
                });
            }
            // The user signs in from the desktop app without ever listing workspaces through the
            // web. Create is then called without a folder.
            var (app, token) = await DesktopApp.SignInAsync(_Server, "fresh@example.com", ZalledorServer.AdminPassword);
            var created = await DesktopApp.Versions(app, token, "Create", ("projectName", "Fresh"), ("rpVersion", "10.0.0.3900"));
            Assert.True(created.Value<bool>("success"), created.ToString());

            using var web = await _Server.LoginAsync("fresh@example.com", ZalledorServer.AdminPassword);
            // The default workspace exists by now, and its root must list the new project as its
            // only shortcut.
            var (fsId, _) = await Prototypes.DefaultWorkspaceAsync(web);
            var listing = await ZalledorServer.GetJsonAsync(web, "fs/GetFilesystemRootFolderContents?filesystemId=" + fsId);
            Assert.Equal(created.Value<string>("Payload"), listing["data"]["Listing"]["Shortcuts"].Single().Value<string>("Shortcut"));
        }

        [Fact]
        public async Task WrongShortcutFileVersionAndFileTokenAreRefused()
        {
            var (app, token) = await DesktopApp.SignInAsync(_Server, ZalledorServer.AdminEmail, ZalledorServer.AdminPassword);
            // An unknown shortcut is answered with an error type, not an HTTP failure.
            Assert.Equal((int)ValdeRo.Shared.Models.RpErrorTypes.ShortcutNotExist,
                (await DesktopApp.Versions(app, token, "GetStatus", ("shortcut", "NOSUCH"))).Value<int>("ErrorType"));

            // This project is created without rpVersion.
            var shortcut = (await DesktopApp.Versions(app, token, "Create", ("projectName", "Too New"))).Value<string>("Payload");
            // The commit declares file version 11.1.0 and carries an 11.1 marker. It is refused
            // with FileTooNew.
            var tooNew = await DesktopApp.CommitAsync(app, token, shortcut, 0, "from the future", new[] { ("11.1.0.5000.version", new byte[] { 1 }) },
                ("fileVersion", "11.1.0"));
            Assert.Equal((int)ValdeRo.Shared.Models.RpErrorTypes.FileTooNew, tooNew.Value<int>("ErrorType"));
            // The refused commit leaves the manifest at revision 0.
            Assert.Equal(0, (await DesktopApp.Versions(app, token, "GetStatus", ("shortcut", shortcut)))["Payload"]["manifest"].Value<int>("Revision"));

            using var anonymous = _Server.CreateClient();
            // An unauthenticated file request with a bad token gets the not-found page text
            // instead of file bytes.
            using var file = await anonymous.GetAsync("versions/getpackagefromkey/some/1/key?token=wrong");
            Assert.Contains("The page you are looking for does not exist.", await file.Content.ReadAsStringAsync());
        }
    }
}
