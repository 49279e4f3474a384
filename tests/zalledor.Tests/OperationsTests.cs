/*
 * Starts the server as a separate process in several setups and checks operational features end to
 * end. OperationsServer writes Vite manifests and a clickthrough start page into its own web root
 * before start. WatchedSettingsServer starts without the CI variable so its settings files are
 * watched. Most tests use a logged-in admin client over HTTP, and the mail tests wait on the sink
 * of MailingZalledorServer. UtilHostCommandTests runs the server dll as a child process through
 * RunAsync, which feeds standard input and gathers both output streams. The hosted e-mail service
 * and the multipart middleware are built and called directly, with no server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    /// <summary>
    /// The server with a web root holding built front-end assets: Vite manifests that name entries and the clickthrough
    /// viewer page.
    /// </summary>
    public class OperationsServer : ZalledorServer
    {
        /// <summary>
        /// Lies under ContentRoot, and ConfigureStart passes it as --webroot, so the files written
        /// here are the assets the process reads at start.
        /// </summary>
        public string WebRoot => Path.Combine(ContentRoot, "wwwroot");

        /// <summary>
        /// The files are written while the start info is being prepared, so they exist before the
        /// process reads its manifests.
        /// </summary>
        protected override void ConfigureStart(ProcessStartInfo start)
        {
            // Each "file" value is the asset that the viewer page test expects as an absolute URL
            // under Scripts/Expo/Scripts/expo. The style.css entry supplies the stylesheet link
            // that must directly follow the script tag.
            Write("Scripts/Expo/Scripts/expo/.vite/manifest.json",
                "{\"src/main.ts\":{\"file\":\"assets/expo-1a2b.js\",\"src\":\"src/main.ts\",\"isEntry\":true},\"style.css\":{\"file\":\"assets/expo-1a2b.css\"}}");
            // Its single entry is the standalone script, which the viewer page must place after
            // the expo tags.
            Write("Scripts/plugins/standalone/.vite/manifest.json", "{\"main.ts\":{\"file\":\"assets/standalone-9z.js\",\"isEntry\":true}}");
            // The test uses the closing body tag as the upper bound for where the injected tags
            // may sit.
            Write("ExpoResources/start.html", "<!DOCTYPE html>\n<html>\n<head>\n<title>Clickthrough</title>\n</head>\n<body>\n<div id=\"expo\"></div>\n</body>\n</html>\n");
            // The last --webroot of the command line wins over the shipped one.
            start.ArgumentList.Add("--webroot");
            start.ArgumentList.Add(WebRoot);
        }

        /// <summary>
        /// Directories are created first because the nested .vite folders do not exist in a fresh
        /// web root. An existing file at the path is overwritten.
        /// </summary>
        private void Write(string relativePath, string text)
        {
            var path = Path.Combine(WebRoot, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }
    }

    // The Vite manifests loaded by PrototypeStaticAssetsProviderService at start, and the debug pages.
    public class OperationsTests : IClassFixture<OperationsServer>
    {
        private readonly OperationsServer _Server;

        /// <summary>
        /// xUnit hands every test of the class the same fixture instance, so all tests here share
        /// one server process.
        /// </summary>
        public OperationsTests(OperationsServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ClickthroughViewerPageCarriesTheAssetsOfTheViteManifests()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // The clickthrough comes from the helper in ExpoJobsTests, which returns the shortcut
            // that the show route takes.
            var shortcut = await ExpoJobsTests.CreateClickthroughAsync(admin, "Viewer");

            var page = await admin.GetStringAsync($"prototype/show/{shortcut}/start.html");

            // The script and link tags must be adjacent and carry the absolute BaseUrl. Ordinal
            // search keeps culture rules out of the match.
            var expo = page.IndexOf($"<script src='{_Server.BaseUrl}/Scripts/Expo/Scripts/expo/assets/expo-1a2b.js'></script>" +
                                    $"<link href='{_Server.BaseUrl}/Scripts/Expo/Scripts/expo/assets/expo-1a2b.css' rel='stylesheet'>", StringComparison.Ordinal);
            var standalone = page.IndexOf($"<script src='{_Server.BaseUrl}/Scripts/plugins/standalone/assets/standalone-9z.js'></script>", StringComparison.Ordinal);
            // IndexOf returns -1 when a tag is missing, so this one check proves both tags exist
            // and that expo comes before standalone, which comes before the closing body tag. The
            // page is the failure message.
            Assert.True(0 < expo && expo < standalone && standalone < page.IndexOf("</body>", StringComparison.Ordinal), page);
            Assert.Contains($"doc.configuration.prototypeId = '{shortcut}'", page);
        }

        [Fact]
        public async Task DebugPagesRenderAndTheTestMailFailsWithoutSmtp()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            Assert.Contains("Stats", await admin.GetStringAsync("debug/Stats"));
            Assert.Contains("<form method=\"post\" action=\"/debug/testemailpost\">", await admin.GetStringAsync("debug/TestEmail"));

            // This fixture has no SMTP settings, so the post answers with the failure text instead
            // of sending anything.
            using var response = await admin.PostAsync("debug/TestEmailPost", new System.Net.Http.FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("emailAddress", "someone@example.com"),
            }));
            Assert.Contains("The test email could not be sent:", await response.Content.ReadAsStringAsync());
        }
    }

    /// <summary>The server as installed on-prem, not under CI: its settings files are watched.</summary>
    public class WatchedSettingsServer : ZalledorServer
    {
        protected override void ConfigureStart(ProcessStartInfo start)
        {
            // The variable is removed only from the child process's environment, so this one
            // server watches its settings files while the other fixtures keep the CI behaviour.
            start.Environment.Remove("CI");
        }
    }

    // OnPremConfigListener re-initializes the server when a settings file changes.
    public class SettingsListenerTests : IClassFixture<WatchedSettingsServer>
    {
        private readonly WatchedSettingsServer _Server;

        public SettingsListenerTests(WatchedSettingsServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ChangedSettingsFileIsPickedUpWithoutRestart()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // Proves the name is not already in force, so the final equality can only come from
            // the edited file.
            Assert.NotEqual("Renamed in the file", await EmailSender(admin));

            var path = Path.Combine(_Server.ContentRoot, "customsettings.json");
            // The whole file is parsed, one key is replaced and the file is written back, so all
            // other settings keep their values.
            var settings = JObject.Parse(await File.ReadAllTextAsync(path));
            settings["EmailSender"] = "Renamed in the file";
            await File.WriteAllTextAsync(path, settings.ToString());

            var sender = await EmailSender(admin);
            // Polls at most 100 times with a 100 ms pause, about ten seconds plus request time. A
            // null from EmailSender while the server re-initializes keeps the loop going.
            for (var i = 0; i < 100 && sender != "Renamed in the file"; i++)
            {
                await Task.Delay(100);
                sender = await EmailSender(admin);
            }
            Assert.Equal("Renamed in the file", sender);
        }

        /// <summary>The sender name in force, or null while the server is still re-initializing (its answer is an error).</summary>
        private static async Task<string> EmailSender(System.Net.Http.HttpClient admin)
        {
            using var response = await admin.GetAsync("admin/GetEmailSettings");
            // Any non-success status maps to null instead of throwing, so polling can run through
            // the re-initialization window. Success bodies carry the settings under "data".
            return response.IsSuccessStatusCode ? JObject.Parse(await response.Content.ReadAsStringAsync())["data"].Value<string>("EmailSender") : null;
        }
    }

    // E-mail sending queued for QueuedEmailSendingHostedService, and the debug test mail, reach SMTP.
    public class QueuedEmailTests : IClassFixture<MailingZalledorServer>
    {
        private readonly MailingZalledorServer _Server;

        public QueuedEmailTests(MailingZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task WelcomeMailOfAnActivatedAccountIsQueuedAndSent()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // The account is created as pending, so no welcome mail is expected until it is
            // activated below.
            await ZalledorServer.ExpectSuccess(admin, "admin/AddAccounts", new[]
            {
                ("userEmails", "welcome@example.com"), ("useSaml", "false"), ("password", "Welcome-Passw0rd!"), ("accessLevel", "3"),
                ("quaratiaRpRole", "0"), ("pending", "true"), ("assignSeats", "false"), ("cloudRole", "1"),
            });
            // Uses the admin's first organization. Single throws when the e-mail matches no
            // account or more than one.
            var organizationId = (await ZalledorServer.GetJsonAsync(admin, "organization/GetUserOrganizations"))["data"][0].Value<string>("Id");
            var accounts = await ZalledorServer.GetJsonAsync(admin, $"organization/GetAccounts?organizationId={organizationId}");
            var userId = accounts["data"]["Items"].Single(u => u.Value<string>("Email") == "welcome@example.com").Value<string>("Id");

            // Activating the pending account queues its welcome mail; the request returns before it is sent.
            await ZalledorServer.ExpectSuccess(admin, "admin/SetPassword", new[] { ("targetUserId", userId), ("password", "Welcome-Passw0rd2!"), ("pending", "false") });

            // The mail is checked on the sink by recipient and subject, and the wait covers the
            // delay caused by queued sending.
            await _Server.WaitForMailAsync("welcome@example.com", "Your Quaratia account has been created!");
        }

        [Fact]
        public async Task DebugTestMailIsSentWithTheSavedSmtpSettings()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            using var response = await admin.PostAsync("debug/TestEmailPost", new System.Net.Http.FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("emailAddress", "ops@example.com"),
            }));

            // The SMTP settings saved by MailingZalledorServer let the same post succeed where
            // OperationsTests gets the failure text.
            Assert.Contains("The test email was sent.", await response.Content.ReadAsStringAsync());
            await _Server.WaitForMailAsync("ops@example.com", "Test Email");
        }

        [Fact]
        public async Task StopWithSpentStopTokenReturnsWhileTheLoopIsBusy()
        {
            // No server is involved: the service is built on its own queue and started directly.
            var queue = new zalledor.Services.BackgroundEmailSendingQueue();
            var service = new zalledor.Services.QueuedEmailSendingHostedService(queue);
            // The first work item waits on this task, so the loop stays busy until the test
            // releases it.
            var sending = new TaskCompletionSource();
            await service.StartAsync(default);
            queue.QueueBackgroundWorkItem(_ => sending.Task);
            // The second item is queued behind the one that blocks, so there is still work pending
            // when stop is called.
            queue.QueueBackgroundWorkItem(_ => Task.CompletedTask);

            // The host's shutdown time is used up while a mail is still being sent.
            var stop = Task.Run(() => service.StopAsync(new System.Threading.CancellationToken(true)));
            // Stop must finish within five seconds while the first item still blocks.
            var stopped = await Task.WhenAny(stop, Task.Delay(5000)) == stop;
            // The blocked item is released before the assert, so a failure does not leave the loop
            // waiting for ever.
            sending.SetResult();
            Assert.True(stopped);
        }
    }

    // The command-line tools of zalledor.dll (UtilHostHelper) against a fresh database, and the start
    // rule of PrototypeStaticAssetsProviderService.
    public class UtilHostCommandTests
    {
        /// <summary>
        /// The location of the assembly that holds Program, started through the dotnet host by
        /// RunAsync.
        /// </summary>
        private static readonly string ServerDll = typeof(zalledor.Core.Program).Assembly.Location;

        [Fact]
        public async Task ConfigureDbThenResetPasswordQueryAndExport()
        {
            // A random database name keeps runs from colliding. The prefix makes leftover test
            // databases recognizable.
            var db = "t_zs_cli_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var connection = new[] { "--dialect", "MySql", "--server", ZalledorServer.DbHost, "--port", ZalledorServer.DbPort.ToString(), "--dbname", db, "--user", ZalledorServer.DbUser, "--password", ZalledorServer.DbPassword };
            // --sql prints a CSV header of the column names and then one line per row, for example
            // a line starting "admin," for the admin user.
            var hashQuery = new[] { "--sql", "SELECT Email, HEX(HashedPassword) FROM valdero_User" };
            var export = Path.Combine(Path.GetTempPath(), db + ".sql");
            try
            {
                // Configuring creates the database and its schema. The queries below rely on this
                // having run first.
                var configured = await RunAsync(new[] { "--configuredb" }.Concat(connection));
                Assert.Contains("The database was successfully configured.", configured);
                var before = await RunAsync(hashQuery.Concat(connection));
                Assert.Contains("\"Email\",\"HEX(HashedPassword)\"", before);

                // A too simple password is refused and asked for again; the one typed next is applied.
                var reset = await RunAsync(new[] { "--resetpassword", "simple" }.Concat(connection), "N3w-Adm1n-Passw0rd\n");
                Assert.Contains("Password must contain minimum 8 characters", reset);
                Assert.Contains("The password was successfully applied for user [admin].", reset);
                var after = await RunAsync(hashQuery.Concat(connection));
                // Single requires exactly one admin row in the output.
                Assert.StartsWith("admin,", after.Split('\n').Single(l => l.StartsWith("admin,")));
                // The whole output differs only if a stored hash changed.
                Assert.NotEqual(before, after);

                // Exporting needs only the dialect and no database connection.
                Assert.Contains("SQL scripts were successfully exported to " + export, await RunAsync(new[] { "--exportsql", export, "--dialect", "MySql" }));
                Assert.Contains("CREATE TABLE valdero_User", await File.ReadAllTextAsync(export));
            }
            finally
            {
                // Runs even when an assert fails. File.Delete does nothing when the export was
                // never written.
                File.Delete(export);
                // Connects without a database name so that the test database itself can be
                // dropped.
                await using var server = new MySqlConnection($"Server={ZalledorServer.DbHost};Port={ZalledorServer.DbPort};User ID={ZalledorServer.DbUser};Password={ZalledorServer.DbPassword}");
                await server.OpenAsync();
                // IF EXISTS lets cleanup pass when configuring failed before the database was
                // created.
                await new MySqlCommand($"DROP DATABASE IF EXISTS `{db}`", server).ExecuteNonQueryAsync();
            }
        }

        [Fact]
        public async Task WrongDatabasePasswordGetsTheAccessGuidance()
        {
            // Only the password is wrong; no port is given, so the tool's default port is used.
            var output = await RunAsync(new[] { "--sql", "SELECT 1", "--dialect", "MySql", "--server", ZalledorServer.DbHost, "--dbname", "mysql", "--user", ZalledorServer.DbUser, "--password", "wrong" });
            Assert.Contains("The specified user does not have permissions to modify the database.", output);
            Assert.DoesNotContain("SQL command was successfully executed", output);
        }

        [Fact]
        public async Task ServerDoesNotStartWithoutTheStaticAssetsManifests()
        {
            // A throwaway content root with an empty wwwroot, so neither Vite manifest exists.
            var root = Path.Combine(Path.GetTempPath(), "zalledor_noassets_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "wwwroot"));
            // Only appsettings.json is copied, so configuration still loads and start fails on the
            // missing manifests.
            File.Copy(Path.Combine(ZalledorServer.ProjectDir, "appsettings.json"), Path.Combine(root, "appsettings.json"));
            try
            {
                // Port 0 lets the system choose a free port. expectExit false skips the exit-code
                // check, but RunAsync still needs the process to end within its timeout.
                var output = await RunAsync(new[] { "--contentRoot", root, "--webroot", Path.Combine(root, "wwwroot"), "--RootStoragePath=" + root, "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0" },
                    workingDirectory: root, expectExit: false);
                // The reported path names the standalone manifest.
                Assert.Contains("Static assets manifest file was not found at _wwwroot/Scripts/plugins/standalone/.vite/manifest.json", output);
            }
            finally
            {
                // Deletes the whole temporary root, including anything the process wrote there.
                Directory.Delete(root, true);
            }
        }

        /// <summary>Runs zalledor.dll with the arguments (and standard input), returns what it printed.</summary>
        private static async Task<string> RunAsync(System.Collections.Generic.IEnumerable<string> args, string input = "", string workingDirectory = null, bool expectExit = true)
        {
            // Uses the host named by DOTNET_HOST_PATH when set, otherwise dotnet from the PATH.
            // The default working directory is the temp folder.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = workingDirectory ?? Path.GetTempPath(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(ServerDll);
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            // Forces the Production environment for every run.
            start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
            using var process = Process.Start(start);
            await process.StandardInput.WriteAsync(input);
            // Closing standard input after writing means any further read by the tool sees end of
            // input.
            process.StandardInput.Close();
            // Both streams are drained concurrently before the wait, so a full pipe cannot block
            // the child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            var exited = process.WaitForExitAsync();
            // A process still running after 90 seconds is killed with its children, and the
            // timeout reports the output gathered so far.
            if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(90))) != exited)
            {
                process.Kill(entireProcessTree: true);
                throw new TimeoutException($"zalledor {string.Join(" ", args)} did not end:\n{await output}");
            }
            Assert.True(!expectExit || process.ExitCode == 0, $"exit code {process.ExitCode}");
            // Standard output comes first, then standard error; they are joined, not interleaved.
            return await output + await error;
        }
    }

    // A multipart body that the old-client patch fails on still reaches the next middleware whole.
    public class PatchedMultipartTests
    {
        [Fact]
        public async Task BodyThePatchFailsOnIsHandedOnFromItsStart()
        {
            var context = new Microsoft.AspNetCore.Http.DefaultHttpContext();
            context.Request.ContentType = "multipart/form-data; boundary=abcdefgh";
            // A single byte cannot be parsed as multipart with that boundary, so the patch fails
            // on it.
            context.Request.Body = new MemoryStream(System.Text.Encoding.ASCII.GetBytes("x"));
            string seen = null;
            // The next delegate reads the body from its current position, so "x" is seen only if
            // the middleware hands the body on rewound to its start.
            await new zalledor.Middleware.PatchRpMultipartFormDataRequestMiddleware(async c => seen = await new StreamReader(c.Request.Body).ReadToEndAsync()).InvokeAsync(context);
            Assert.Equal("x", seen);
        }
    }
}
