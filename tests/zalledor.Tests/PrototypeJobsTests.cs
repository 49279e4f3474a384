/*
 * Publishes prototypes and checks how they are viewed and managed. The generator cannot run here,
 * so Prototypes stores an uploaded .rp and then writes the generator's output itself: processed
 * pages and resources in the content bucket, images and thumbnails in the static bucket, page
 * infos and generation fields in the database. PrototypeServer adds a prototype domain, plugins
 * and a report address to the mailing server. PrototypeJobsTests shares that server, and each test
 * publishes a prototype under its own name before going through viewing, downloads, access codes,
 * management, site features and permissions. PrototypeGeneratorHostTests uses a server whose
 * GeneratorHost is itself, to check the hand-over path for web and desktop uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    /// <summary>
    /// The server for the prototype jobs: e-mails to the sink, prototypes also served on
    /// &lt;shortcut&gt;.proto.localhost, plugins on.
    /// </summary>
    public class PrototypeServer : MailingZalledorServer
    {
        /// <summary>
        /// Handed to the server as ReportPrototypeEmail, and used again to find the report mail on
        /// the sink.
        /// </summary>
        public const string ReportAddress = "abuse@example.com";

        /// <summary>
        /// Appends to the base arguments, so the mail settings of MailingZalledorServer stay in
        /// force.
        /// </summary>
        protected override IEnumerable<string> ExtraArguments => base.ExtraArguments.Concat(new[]
        {
            "--AxSitesPrototypeDomain=.proto.localhost", "--EnablePlugins=true", $"--ReportPrototypeEmail={ReportAddress}",
        });
    }

    /// <summary>A separate generator server, as README describes: GeneratorHost points at this server itself.</summary>
    public class GeneratorHostServer : ZalledorServer
    {
        /// <summary>
        /// The server forwards generation to itself. The forward fails and is only logged, which
        /// the generator-host test checks in the output.
        /// </summary>
        protected override IEnumerable<string> ExtraArguments => new[] { $"--GeneratorHost={BaseUrl}" };
    }

    /// <summary>
    /// What the tests publish and how the generator (011, Windows-only) leaves a generated prototype: legacy
    /// generation of the site's generator folder "4137" (no compression), pages processed into the content
    /// bucket, images into the static bucket, resources as they are, pages.json, page infos in the database.
    /// </summary>
    public static class Prototypes
    {
        /// <summary>
        /// Returned byte for byte by the image and thumbnail routes.
        /// </summary>
        public static readonly byte[] Logo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };

        /// <summary>An .rp file as far as the server reads one: a zip with the file version entry.</summary>
        public static readonly byte[] Rp = RpFile();

        /// <summary>
        /// The zip holds a version entry with its breaking-changes XML and an empty design document
        /// entry.
        /// </summary>
        private static byte[] RpFile()
        {
            using var stream = new MemoryStream();
            // The archive is disposed before ToArray; only then are its entries finished and its
            // directory written, which a readable zip needs.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("11.0.0.4137.version").Open()))
                {
                    writer.Write("<BreakingChanges><Change><Version>11.0.0.0</Version></Change></BreakingChanges>");
                }
                zip.CreateEntry("designdocument.rppkg").Open().Dispose();
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Field parts are added before the file part. A null file leaves the file part out, so a
        /// form can have no file or add its own differently named file part.
        /// </summary>
        public static MultipartFormDataContent Upload(string fileName, byte[] file, params (string Key, string Value)[] fields)
        {
            var content = new MultipartFormDataContent();
            foreach (var (key, value) in fields)
            {
                content.Add(new StringContent(value), key);
            }
            if (file != null)
            {
                content.Add(new ByteArrayContent(file), "file", fileName);
            }
            return content;
        }

        /// <summary>
        /// Returns the filesystem id of the default workspace and the id of its root folder, read
        /// from the listing's AdditionalVars.
        /// </summary>
        public static async Task<(string FilesystemId, string RootFolderId)> DefaultWorkspaceAsync(HttpClient client)
        {
            var fsId = (await ZalledorServer.DefaultWorkspaceAsync(client)).Value<string>("FilesystemId");
            var root = await ZalledorServer.GetJsonAsync(client, "fs/GetFilesystemRootFolderContents?filesystemId=" + fsId);
            return (fsId, root["data"]["Listing"]["AdditionalVars"].Value<string>("fsRootFolderId"));
        }

        /// <summary>
        /// A new prototype with its .rp uploaded (the generator cannot start here, so the upload answers 500
        /// after storing the file) and then generated as the generator leaves it.
        /// </summary>
        public static async Task<string> PublishGeneratedAsync(ZalledorServer server, HttpClient client, string name)
        {
            // The root folder id is not needed because CreateEmpty takes the filesystem id.
            var (fsId, _) = await DefaultWorkspaceAsync(client);
            var created = await ZalledorServer.ExpectSuccess(client, "prototype/CreateEmpty", new[] { ("filesystemId", fsId), ("Name", name) });
            var shortcut = created["data"]["Vars"].Value<string>("shortcut");
            using (var upload = await client.PostAsync("prototype/UploadPrototypeFile/" + shortcut, Upload(name + ".rp", Rp)))
            {
                // The 500 is expected: the file is stored before the generator launch fails.
                Assert.Equal(HttpStatusCode.InternalServerError, upload.StatusCode);
            }
            await LeaveGeneratedAsync(server, shortcut);
            return shortcut;
        }

        public static async Task LeaveGeneratedAsync(ZalledorServer server, string shortcut)
        {
            await using var db = await server.OpenDbAsync();
            // Both ids are read as raw bytes and written back the same way into the rows and paths
            // below.
            var keyId = (byte[])await ScalarAsync(db, "SELECT Id FROM valdero_ShortcutKey WHERE Shortcut = @s", ("@s", shortcut));
            var prototypeId = (byte[])await ScalarAsync(db, "SELECT TargetPrototypeId FROM valdero_ShortcutKey WHERE Shortcut = @s", ("@s", shortcut));
            // Format "N" gives 32 hex digits with no dashes. Its first three pairs become nested
            // folders and the id repeats twice, for example 0a1b2c… gives
            // 0a/1b/2c/0a1b2c…/0a1b2c….
            var id = new Guid(prototypeId).ToString("N");
            var prefix = $"{id.Substring(0, 2)}/{id.Substring(2, 2)}/{id.Substring(4, 2)}/{id}/{id}";

            // Collects the page records that become pages.json, with the same package ids as the
            // database rows.
            var pages = new List<object>();
            // Each page has a display name, a file name used for its processed page and a short id
            // that names its thumbnail.
            foreach (var (pageName, fileName, shortId) in new[] { ("Home", "Home", "h0me01"), ("Page 2", "Page_2", "pag202") })
            {
                var packageId = Guid.NewGuid();
                pages.Add(new { Id = packageId, ShortId = shortId, Name = pageName, HasThumbnail = true });
                // One package info row per page links the page to both the shortcut key and the
                // prototype. The insert returns nothing, so the result is ignored.
                await ScalarAsync(db, "INSERT INTO valdero_PrototypePackageInfo (Id, PackageId, ShortcutId, PrototypeId, PageName, FileName) VALUES (@id, @package, @key, @proto, @name, @file)",
                    ("@id", Guid.NewGuid().ToByteArray()), ("@package", packageId.ToByteArray()), ("@key", keyId), ("@proto", prototypeId), ("@name", pageName), ("@file", fileName));
                Put(server, "static", $"{prefix}/thumbnails/{shortId}.png", Logo);
            }
            // Links use [[__URL__…]] placeholders; the viewing tests expect page links rewritten
            // to relative paths and images to gsc URLs.
            Put(server, "content", prefix + "/start.html.processed", "<html><head><title>Start</title></head><body><a href=\"[[__URL__Home.html]]\">Home</a></body></html>");
            Put(server, "content", prefix + "/Home.html.processed",
                "<html><head><title>Home</title><link href=\"[[__URL__resources/css/site.css]]\" rel=\"stylesheet\"></head><body><img src=\"[[__URL__images/home/logo.png]]\"><p>Welcome home</p></body></html>");
            Put(server, "content", prefix + "/Page_2.html.processed", "<html><head><title>Page 2</title></head><body><p>Second page</p></body></html>");
            Put(server, "content", prefix + "/resources/css/site.css", "body{color:#333}");
            Put(server, "content", prefix + "/pages.json.processed", JsonConvert.SerializeObject(pages));
            Put(server, "static", prefix + "/images/home/logo.png", Logo);
            // Setting the generator folder, the generation type and a generation time marks the
            // prototype as generated. Without them the shortcut shows the waiting page, as in the
            // publish test.
            await ScalarAsync(db, "UPDATE valdero_Prototype SET ResourceDirVersion = '4137', GenType = 0, GenerationTimestamp = UTC_TIMESTAMP() WHERE Id = @proto", ("@proto", prototypeId));
        }

        /// <summary>
        /// Writes into a bucket folder under RootStoragePath, creating folders first. Byte arrays
        /// are written as bytes; any other content is cast to string, and that cast fails for other
        /// types.
        /// </summary>
        private static void Put(ZalledorServer server, string bucket, string key, object content)
        {
            var path = Path.Combine(server.RootStoragePath, bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (content is byte[] bytes)
            {
                File.WriteAllBytes(path, bytes);
            }
            else
            {
                File.WriteAllText(path, (string)content);
            }
        }

        /// <summary>
        /// Returns the first column of the first row. INSERT and UPDATE go through it as well, and
        /// their result is ignored. AddWithValue takes each parameter's type from its value.
        /// </summary>
        public static async Task<object> ScalarAsync(MySqlConnection db, string sql, params (string Name, object Value)[] parameters)
        {
            using var command = new MySqlCommand(sql, db);
            foreach (var (name, value) in parameters)
            {
                command.Parameters.AddWithValue(name, value);
            }
            return await command.ExecuteScalarAsync();
        }
    }

    // Publish, view and manage a prototype.
    public class PrototypeJobsTests : IClassFixture<PrototypeServer>
    {
        private readonly PrototypeServer _Server;

        public PrototypeJobsTests(PrototypeServer server)
        {
            _Server = server;
        }

        private async Task<string> GetTextAsync(HttpClient client, string path, HttpStatusCode expected = HttpStatusCode.OK)
        {
            using var response = await client.GetAsync(path);
            var body = await response.Content.ReadAsStringAsync();
            // A status other than the expected one fails with the path, the body and the server
            // output in the message. The body is returned either way.
            Assert.True(expected == response.StatusCode, $"{path}: {(int)response.StatusCode} {body}\n{_Server.Output}");
            return body;
        }

        [Fact]
        public async Task PublishStoresTheFileAndLaunchesTheGenerator()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (fsId, rootId) = await Prototypes.DefaultWorkspaceAsync(admin);

            // The upload is stored and the key made before the generator is launched; the generator program
            // cannot start here, so the request ends with the server's error answer.
            using (var created = await admin.PostAsync("prototype/Create", Prototypes.Upload("Shop.rp", Prototypes.Rp, ("folderId", rootId))))
            {
                // The generator cannot start here, so the create request ends in a server error
                // whose exception id is sent as a header.
                Assert.Equal(HttpStatusCode.InternalServerError, created.StatusCode);
                Assert.True(created.Headers.Contains("X-Exception-Id"));
            }
            // The output names the generator program the server tried to launch.
            Assert.Contains("ValdeRo.Generator.exe", _Server.Output);
            // The upload may be stored at any depth. Assert.Single requires exactly one Shop.rp,
            // and no other test in this class uploads that name.
            var stored = Directory.GetFiles(Path.Combine(_Server.RootStoragePath, "uploaded-rp-files"), "Shop.rp", SearchOption.AllDirectories);
            Assert.Equal(Prototypes.Rp, File.ReadAllBytes(Assert.Single(stored)));
            var listing = await ZalledorServer.GetJsonAsync(admin, "fs/GetFilesystemRootFolderContents?filesystemId=" + fsId);
            var shortcut = listing["data"]["Listing"]["Shortcuts"].Single(s => s.Value<string>("TargetPrototypeFileName") == "Shop.rp");
            Assert.Equal("Waiting", shortcut.Value<string>("ShortcutState"));
            // The shortcut is recorded as waiting for generation, and its root shows the
            // generating page.
            Assert.Contains("Generating prototype", await GetTextAsync(admin, shortcut.Value<string>("Shortcut") + "/"));

            // A failed generation (the generator records the time) shows the failure page.
            await using (var db = await _Server.OpenDbAsync())
            {
                // Only the failure time is set, directly in the database, which switches the same
                // page to the failure message.
                await Prototypes.ScalarAsync(db, "UPDATE valdero_Prototype p JOIN valdero_ShortcutKey k ON k.TargetPrototypeId = p.Id SET p.GenerationFailedTimestamp = UTC_TIMESTAMP() WHERE k.Shortcut = @s",
                    ("@s", shortcut.Value<string>("Shortcut")));
            }
            Assert.Contains("Generation failed", await GetTextAsync(admin, shortcut.Value<string>("Shortcut") + "/"));

            // An empty project, then a wrong file and no file at all.
            var empty = await ZalledorServer.ExpectSuccess(admin, "prototype/CreateEmpty", new[] { ("folderId", rootId), ("Name", "Later") });
            Assert.Equal("Later", empty["data"]["Shortcut"].Value<string>("Name"));
            // A text file and a form with no file part get the same refusal message, trailing
            // space included.
            foreach (var upload in new[] { Prototypes.Upload("notes.txt", Encoding.UTF8.GetBytes("hello"), ("folderId", rootId)), Prototypes.Upload(null, null, ("folderId", rootId)) })
            {
                using var refused = await admin.PostAsync("prototype/Create", upload);
                var json = JObject.Parse(await refused.Content.ReadAsStringAsync());
                Assert.False(json.Value<bool>("success"));
                Assert.Equal("File type must be \"rp\" or \"rplib\". ", json.Value<string>("message"));
            }
        }

        [Fact]
        public async Task ViewByShortLinkShowRouteAndPrototypeDomain()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Garden");
            using var anonymous = _Server.CreateClient();

            // A bare shortcut redirects to its root with a trailing slash.
            using (var bare = await anonymous.GetAsync(shortcut))
            {
                Assert.Equal("/" + shortcut + "/", bare.Headers.Location.ToString());
            }
            // The start page's placeholder link comes out as a relative "Home.html".
            Assert.Contains("<a href=\"Home.html\">Home</a>", await GetTextAsync(anonymous, shortcut + "/"));
            var home = await GetTextAsync(anonymous, shortcut + "/Home.html");
            Assert.Contains("Welcome home", home);
            Assert.Contains("<link href=\"resources/css/site.css\"", home);
            Assert.Equal("body{color:#333}", await GetTextAsync(anonymous, shortcut + "/resources/css/site.css"));
            // Images are not pages: they come from the static files (gsc/), as do the page thumbnails.
            var logoUrl = home.Split("<img src=\"")[1].Split('"')[0];
            Assert.StartsWith($"{_Server.BaseUrl}/gsc/{shortcut}/", logoUrl);
            Assert.Equal(Prototypes.Logo, await anonymous.GetByteArrayAsync(logoUrl));
            Assert.Equal(Prototypes.Logo, await anonymous.GetByteArrayAsync($"gsc/{shortcut}/thumbnails/h0me01.png"));
            Assert.Contains("Welcome home", await GetTextAsync(anonymous, $"prototype/show/{shortcut}/Home.html"));
            // An unknown shortcut gets a "Not found" page with status 200, the default expected by
            // GetTextAsync.
            Assert.Contains("Not found", await GetTextAsync(anonymous, "ZZZZZ9/"));

            // The path is relative to the page root because the shortcut is carried by the Host
            // header.
            using var onDomain = new HttpRequestMessage(HttpMethod.Get, "Page_2.html");
            // The shortcut is lowercased as a subdomain of the configured prototype domain, and
            // the fixture's port is kept.
            onDomain.Headers.Host = $"{shortcut.ToLowerInvariant()}.proto.localhost:{_Server.Port}";
            using (var page2 = await anonymous.SendAsync(onDomain))
            {
                Assert.Contains("Second page", await page2.Content.ReadAsStringAsync());
            }

            // The oEmbed lookup resolves a domain-style URL without a port to the prototype,
            // giving its name and the Home thumbnail.
            var oembed = await ZalledorServer.GetJsonAsync(anonymous, "oembed?url=" + WebUtility.UrlEncode($"http://{shortcut.ToLowerInvariant()}.proto.localhost/Home.html"));
            Assert.Equal("Garden", oembed.Value<string>("title"));
            Assert.Equal($"{_Server.BaseUrl}/gsc/{shortcut}/thumbnails/h0me01.png", oembed.Value<string>("thumbnail_url"));
        }

        [Fact]
        public async Task DownloadsOfTheFileAndTheGeneratedSite()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Kiosk");

            // The owner gets the stored .rp back byte for byte, while an anonymous client is
            // redirected.
            Assert.Equal(Prototypes.Rp, await admin.GetByteArrayAsync("prototype/DownloadRpFile/" + shortcut));
            using (var anonymous = _Server.CreateClient())
            using (var refused = await anonymous.GetAsync("prototype/DownloadRpFile/" + shortcut))
            {
                Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
            }

            // The zip is made when the generation finishes (the generator calls FinishUpload).
            await ZalledorServer.ExpectSuccess(admin, "prototype/FinishUpload", new[] { ("shortcut", shortcut), ("securityToken", "quaratia"), ("useZipToCompress", "true") });
            using var zip = new ZipArchive(new MemoryStream(await admin.GetByteArrayAsync($"prototype/DownloadZipFile/{shortcut}?useZipToCompress=true")));
            // The entry name is "home.html" in lower case, although the page file is Home.html.
            using var reader = new StreamReader(zip.GetEntry("home.html").Open());
            // The zipped page carries relative links instead of placeholders.
            Assert.Contains("<img src=\"images/home/logo.png\">", await reader.ReadToEndAsync());
            Assert.NotNull(zip.GetEntry("images/home/logo.png"));
        }

        [Fact]
        public async Task BundleFilesAreServedOnlyWithTheirToken()
        {
            var key = "ab/cd/bundleinfo.binf";
            // A file placed straight in the content bucket, with no prototype behind it.
            Directory.CreateDirectory(Path.Combine(_Server.RootStoragePath, "content", "ab/cd"));
            File.WriteAllText(Path.Combine(_Server.RootStoragePath, "content", key), "info");
            using var anonymous = _Server.CreateClient();
            // With the token that PrototypeUtil derives from the key the file is served; without
            // it the answer is the "Not found" page.
            Assert.Equal("info", await GetTextAsync(anonymous, $"gbf/{key}?token={zalledor.Utils.PrototypeUtil.GenerateToken(key)}"));
            Assert.Contains("Not found", await GetTextAsync(anonymous, $"gbf/{key}"));
        }

        [Fact]
        public async Task PasswordProtectedPrototypeAsksForTheCode()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Vault");
            // Three characters are refused; at least four are needed.
            var tooShort = await ZalledorServer.PostAsync(admin, "prototype/ChangePrototypeInfo/" + shortcut, new[] { ("Password", "abc") });
            Assert.Equal("The access code must be at least 4 characters.", tooShort.Value<string>("message"));
            await ZalledorServer.ExpectSuccess(admin, "prototype/ChangePrototypeInfo/" + shortcut, new[] { ("Password", "open sesame") });

            // A visitor is sent through the viewer-token check to the access code page.
            using var visitor = _Server.CreateClient();
            var url = shortcut + "/Home.html";
            // Follows at most five hops, taking either the Location header or the URL after
            // "0;url=" in a refresh page, HTML-decoded, and stops once the login URL is reached.
            for (var i = 0; i < 5 && !url.Contains("prototype/login/"); i++)
            {
                using var response = await visitor.GetAsync(url);
                var body = await response.Content.ReadAsStringAsync();
                url = response.Headers.Location?.ToString() ?? WebUtility.HtmlDecode(body.Substring(body.IndexOf("0;url=") + 6).Split('"')[0]);
            }
            // The login URL carries the shortcut in lower case, followed by a query.
            Assert.StartsWith($"/prototype/login/{shortcut.ToLowerInvariant()}?", url);
            Assert.Contains($"action=\"/prototype/dologin/{shortcut}\"", await GetTextAsync(visitor, url));

            var wrong = await ZalledorServer.PostAsync(visitor, "prototype/dologin/" + shortcut, new[] { ("password", "nope"), ("path", "Home.html") });
            Assert.Equal("The access code is not valid", wrong.Value<string>("message"));
            // The clear text "nope" is refused, while the hash of the real code from
            // Encryption.GetHashedString is accepted.
            var hash = ValdeRo.Config.Utils.Encryption.GetHashedString("open sesame");
            var login = await ZalledorServer.ExpectSuccess(visitor, "prototype/dologin/" + shortcut, new[] { ("password", hash), ("path", "Home.html") });
            Assert.Equal($"/{shortcut}/Home.html", login.Value<string>("redirecturl"));
            // The cookie string is split only at its first '=', which leaves the name and the
            // URL-escaped value.
            var cookie = login["data"]["Vars"].Value<string>("authCookieString").Split('=', 2);

            // The page script sets the cookie; /proto/tokenset does the same for another host.
            using var withCode = new HttpRequestMessage(HttpMethod.Get, shortcut + "/Home.html");
            // The cookie is sent by hand with its value unescaped.
            withCode.Headers.Add("Cookie", $"{cookie[0]}={Uri.UnescapeDataString(cookie[1])}");
            using (var page = await visitor.SendAsync(withCode))
            {
                Assert.Contains("Welcome home", await page.Content.ReadAsStringAsync());
            }
            using var other = _Server.CreateClient();
            // tokenset takes the escaped value and redirects to the page given in protourl. The
            // following request of the same client then shows the page.
            using (var set = await other.GetAsync($"proto/tokenset?protourl={WebUtility.UrlEncode("/" + shortcut + "/Home.html")}&sk={shortcut}&at={cookie[1]}"))
            {
                Assert.Equal($"/{shortcut}/Home.html", set.Headers.Location.ToString());
            }
            Assert.Contains("Welcome home", await GetTextAsync(other, shortcut + "/Home.html"));
        }

        [Fact]
        public async Task ViewerTokenGoesOnlyToTheServersOwnHosts()
        {
            using var anonymous = _Server.CreateClient();
            // A foreign absolute URL is refused with 400 even before sign-in.
            using (var away = await anonymous.GetAsync("prototype/GetVtkPrototypeUrl?url=" + WebUtility.UrlEncode("https://example.com/")))
            {
                Assert.Equal(HttpStatusCode.BadRequest, away.StatusCode);
            }
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Pier");
            var pretty = $"prototype/GetPrettyPrototypeUrl?shortcutText={shortcut}&root=Home&url=";
            // A URL on the server's own base is redirected to, still under the shortcut.
            using (var own = await admin.GetAsync(pretty + WebUtility.UrlEncode($"{_Server.BaseUrl}/{shortcut}/")))
            {
                Assert.StartsWith($"{_Server.BaseUrl}/{shortcut}/", own.Headers.Location.ToString());
            }
            using var elsewhere = await admin.GetAsync(pretty + WebUtility.UrlEncode("https://example.com/"));
            Assert.Equal(HttpStatusCode.BadRequest, elsewhere.StatusCode);
        }

        [Fact]
        public async Task ManageInfoLinkAccessCloneNotesAndReport()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Atlas");

            var changed = await ZalledorServer.ExpectSuccess(admin, "prototype/ChangePrototypeInfo/" + shortcut, new[] { ("Name", "Atlas 2"), ("Description", "maps") });
            Assert.Equal("Atlas 2", changed["data"].Value<string>("Name"));
            Assert.Equal("maps", changed["data"].Value<string>("Description"));
            // A shortcut that matches no key gives this message instead of an exception.
            var missing = await ZalledorServer.PostAsync(admin, "prototype/ChangePrototypeInfo/ZZZZZ9", new[] { ("Name", "x") });
            Assert.Equal("Shortcut Key Not Found", missing.Value<string>("message"));

            // Link access is stored for every kind of file; only online files show it (LinkAccessToDisplay).
            await ZalledorServer.ExpectSuccess(admin, "prototype/UpdateLinkAccess/" + shortcut, new[] { ("linkAccess", "2") });
            await using (var db = await _Server.OpenDbAsync())
            {
                // The stored column is compared with a boxed int, so the value and its type must
                // both match.
                Assert.Equal(2, await Prototypes.ScalarAsync(db, "SELECT LinkAccess FROM valdero_ShortcutKey WHERE Shortcut = @s", ("@s", shortcut)));
            }

            var clone = await ZalledorServer.ExpectSuccess(admin, "prototype/CloneShortcut/" + shortcut, Array.Empty<(string, string)>());
            // The clone gets the next "(1)" suffix on the current name and serves the same
            // generated pages.
            Assert.Equal("Atlas 2 (1)", clone["data"].Value<string>("Name"));
            Assert.Contains("Welcome home", await GetTextAsync(admin, clone["data"].Value<string>("Shortcut") + "/Home.html"));

            await ZalledorServer.ExpectSuccess(admin, "prototype/CreatePublishNote/" + shortcut, new[] { ("PublishNote", "New logo") });
            var history = await ZalledorServer.GetJsonAsync(admin, "sites/GetHistory?shortcut=" + shortcut);
            // The note becomes part of the site history; surrounding whitespace is trimmed before
            // comparing.
            Assert.Contains(history["data"]["Revisions"], r => r.Value<string>("Notes").Trim() == "New logo");

            using (var report = await _Server.CreateClient().PostAsync("prototype/ReportPrototype/" + shortcut,
                       new FormUrlEncodedContent(new Dictionary<string, string> { ["link"] = $"{_Server.BaseUrl}/{shortcut}/" })))
            {
                // An anonymous report answers the plain text "ok" and sends mail to ReportAddress.
                Assert.Equal("ok", await report.Content.ReadAsStringAsync());
            }
            // An empty subject accepts the first mail to that address. The body may be HTML or
            // plain text.
            var mail = await _Server.WaitForMailAsync(PrototypeServer.ReportAddress, "");
            Assert.Contains(shortcut, mail.HtmlBody ?? mail.TextBody);
        }

        [Fact]
        public async Task SitePluginsRedirectsSeoRootAnd404Page()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Harbor");

            var plugin = await ZalledorServer.ExpectSuccess(admin, "sites/AddPlugin", new[]
            {
                ("shortcut", shortcut), ("pluginName", "Counter"), ("pluginLocation", "Head"), ("pluginContent", "<script>window.counted=1</script>"), ("pluginPriority", "1"),
            });
            // The mapping id returned by AddPlugin attaches the plugin to every page.
            await ZalledorServer.ExpectSuccess(admin, "sites/EditPluginPages", new[]
            {
                ("shortcut", shortcut), ("pluginMappingId", plugin["data"]["Vars"].Value<string>("newShortcutPluginId")), ("insertAllPages", "true"),
            });
            Assert.Contains("window.counted=1", await GetTextAsync(admin, shortcut + "/Home.html"));

            // An empty incoming path is refused with this message.
            var noPath = await ZalledorServer.PostAsync(admin, "sites/AddRedirect", new[] { ("shortcut", shortcut), ("fromPath", ""), ("toPath", "Home.html") });
            Assert.Equal("'Incoming URL' path cannot be empty.", noPath.Value<string>("message"));
            await ZalledorServer.ExpectSuccess(admin, "sites/AddRedirect", new[] { ("shortcut", shortcut), ("fromPath", "old-home"), ("toPath", "Home.html") });
            // The stored redirect answers with a Location header on the site's own path.
            using (var moved = await admin.GetAsync(shortcut + "/old-home"))
            {
                Assert.Equal($"/{shortcut}/Home.html", moved.Headers.Location.ToString());
            }

            var seo = await ZalledorServer.GetJsonAsync(admin, "sites/GetSeoInfo?shortcut=" + shortcut);
            // Picks the page info id by page name. Single fails if the name is missing or
            // repeated.
            string PageId(string name) => seo["data"]["Items"].Single(i => i.Value<string>("PageName") == name).Value<string>("Id");
            // The URL is stored as "/second/" but requested without slashes, so the lookup
            // tolerates both.
            await ZalledorServer.ExpectSuccess(admin, "sites/EditSeoInfo", new[]
            {
                ("shortcut", shortcut), ("pageInfoIds", PageId("Page 2")), ("pageInfoTitles", "The second"), ("pageInfoUrls", "/second/"), ("pageInfoDescriptions", "More"),
            });
            var second = await GetTextAsync(admin, shortcut + "/second");
            Assert.Contains("<title>The second</title>", second);
            Assert.Contains("<meta name=\"description\" content=\"More\"/>", second);

            // Setting Page 2 as root page makes the bare shortcut serve it instead of the start
            // page.
            await ZalledorServer.ExpectSuccess(admin, "sites/SetRootPage", new[] { ("shortcut", shortcut), ("rootPage", PageId("Page 2")) });
            Assert.Contains("Second page", await GetTextAsync(admin, shortcut + "/"));
            await ZalledorServer.ExpectSuccess(admin, "sites/Set404Page", new[] { ("shortcut", shortcut), ("notFoundPage", PageId("Home")) });
            // An unknown page answers 404 but carries the content of the chosen 404 page.
            Assert.Contains("Welcome home", await GetTextAsync(admin, shortcut + "/gone.html", HttpStatusCode.NotFound));
        }

        [Fact]
        public async Task OthersCannotManageAnotherUsersPrototype()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await Prototypes.PublishGeneratedAsync(_Server, admin, "Private");
            // A second user with the same password as the admin but no rights on this prototype.
            await _Server.CreateUserAsync("outsider@example.com", ZalledorServer.AdminPassword);
            using var outsider = await _Server.LoginAsync("outsider@example.com", ZalledorServer.AdminPassword);

            foreach (var (path, form) in new[]
                     {
                         ("prototype/UpdateLinkAccess/" + shortcut, new[] { ("linkAccess", "2") }),
                         ("prototype/ChangePrototypeInfo/" + shortcut, new[] { ("Name", "Mine") }),
                         ("sites/AddRedirect", new[] { ("shortcut", shortcut), ("fromPath", "a"), ("toPath", "Home.html") }),
                     })
            {
                var refused = await ZalledorServer.PostAsync(outsider, path, form);
                // Every management call from the outsider must answer success false; the path
                // names the failing call.
                Assert.False(refused.Value<bool>("success"), path);
            }
            var info = await ZalledorServer.GetJsonAsync(admin, "prototype/GetPrototypeInfo/" + shortcut);
            // The admin's view shows the name unchanged, so the refused rename had no effect.
            Assert.Equal("Private", info["data"].Value<string>("Name"));
        }
    }

    // With a generator server (GeneratorHost): the web and desktop uploads hand generation over
    // through POST prototype/generate, whose failure to start the program only gets logged.
    public class PrototypeGeneratorHostTests : IClassFixture<GeneratorHostServer>
    {
        private readonly GeneratorHostServer _Server;

        public PrototypeGeneratorHostTests(GeneratorHostServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task WebAndDesktopUploadsGoThroughTheGeneratorServer()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var (_, rootId) = await Prototypes.DefaultWorkspaceAsync(admin);
            // With a generator host, create answers success even though the generator never runs.
            using (var created = await admin.PostAsync("prototype/Create", Prototypes.Upload("Web.rp", Prototypes.Rp, ("folderId", rootId))))
            {
                var json = JObject.Parse(await created.Content.ReadAsStringAsync());
                Assert.True(json.Value<bool>("success"), json.ToString());
                // A shortcut is six capitals or digits.
                Assert.Matches("^[A-Z0-9]{6}$", json["data"]["Vars"].Value<string>("shortcut"));
            }
            // The output shows the direct start path chosen with external generators off, and the
            // forward to the generator server failing and being logged.
            Assert.Contains("Start Generator directly. allowExternalGenerator: False", _Server.Output);
            Assert.Contains("ForwardGenerateRequest failed", _Server.Output);

            // The desktop application signs in with the e-mail and the hashed password on each request.
            using var desktop = _Server.CreateClient();
            // This user agent marks the client as the desktop application, which signs in with
            // every request.
            desktop.DefaultRequestHeaders.UserAgent.ParseAdd("Quaratia RP|11.0.0.4137");
            // The desktop client sends the password's hash, not the clear text.
            var hash = ValdeRo.Model.NH.User.GetHashForClearPass(ZalledorServer.AdminPassword);
            var account = new[] { ("Email", ZalledorServer.AdminEmail), ("AccountPassword", hash), ("Create", "true") };
            // CheckCanCreate echoes the file name when the account may create a prototype.
            var check = await ZalledorServer.ExpectSuccess(desktop, "prototype/CheckCanCreate", account.Concat(new[] { ("Filename", "Desk"), ("FileLength", "1000") }));
            Assert.Equal("Desk", check.Value<string>("name"));
            // A wrong hash gives the failure under "errorMessage" instead of "message".
            var wrong = await ZalledorServer.PostAsync(desktop, "prototype/CheckCanCreate", new[] { ("Email", ZalledorServer.AdminEmail), ("AccountPassword", "x"), ("Create", "true") });
            Assert.Equal("Log In Failed", wrong.Value<string>("errorMessage"));

            // Passing no file keeps Upload to account fields and name. The .rp is added under the
            // field name "rpFile" that the desktop upload reads.
            var form = Prototypes.Upload("Desk.rp", null, account.Append(("Name", "Desk")).ToArray());
            form.Add(new ByteArrayContent(Prototypes.Rp), "rpFile", "Desk.rp");
            using var uploaded = await desktop.PostAsync("prototype/UploadFromQuaratiaRp", form);
            var desk = JObject.Parse(await uploaded.Content.ReadAsStringAsync());
            Assert.True(desk.Value<bool>("success"), desk.ToString());
            Assert.Equal("My Workspace", desk.Value<string>("workspaceName"));
            // The returned URL is the server base plus the new shortcut, and the prototype lands
            // in the default workspace.
            Assert.Equal($"{_Server.BaseUrl}/{desk.Value<string>("shortcut")}", desk.Value<string>("url"));
        }
    }
}
