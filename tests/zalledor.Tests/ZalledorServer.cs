using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    /// <summary>
    /// Shared fixture: starts the web server (020, zalledor.dll built beside the tests) as its own process, as
    /// Program.Main starts it, on a free loopback port with the shipped appsettings.json and wwwroot, a content
    /// root and storage folder of its own and a fresh MariaDB database (test/test on 127.0.0.1:3306, dropped at
    /// the end). It then runs first setup through the setup/* requests, so the admin can log in.
    /// Each fixture is its own process (the server keeps its configuration in statics), so test classes that
    /// each take one run in parallel.
    /// </summary>
    public class ZalledorServer : IAsyncLifetime
    {
        public const string DbHost = "127.0.0.1";
        public const int DbPort = 3306;
        public const string DbUser = "test";
        public const string DbPassword = "test";
        public const string AdminEmail = "admin@example.com";
        public const string AdminPassword = "Adm1n-Passw0rd!";
        public const string UserPassword = "Us3r-Passw0rd!";

        public static readonly string ProjectDir = typeof(ZalledorServer).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ZalledorProjectDir").Value;

        private readonly StringBuilder _Output = new StringBuilder();
        private Process _Process;

        public int Port { get; private set; }
        public string BaseUrl { get; private set; }
        public string DbName { get; }
        public string ContentRoot { get; }
        public string RootStoragePath => Path.Combine(ContentRoot, "data");
        public string DbConnectionString => $"Server={DbHost};Port={DbPort};User ID={DbUser};Password={DbPassword};Database={DbName}";

        /// <summary>What the server wrote to its console so far.</summary>
        public string Output { get { lock (_Output) return _Output.ToString(); } }

        /// <summary>False leaves the server in its setup state (no database configured).</summary>
        protected virtual bool RunsFirstSetup => true;

        /// <summary>More settings for the server's command line, e.g. "--EmailsEnabled=true".</summary>
        protected virtual IEnumerable<string> ExtraArguments => Array.Empty<string>();

        /// <summary>Last changes to the server's process start (e.g. its environment) before it runs.</summary>
        protected virtual void ConfigureStart(ProcessStartInfo start)
        {
        }

        public ZalledorServer()
        {
            TakeFreePort();
            DbName = "t_zs_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            ContentRoot = Path.Combine(Path.GetTempPath(), "zalledor_" + DbName);
        }

        /// <summary>
        /// A port free now, below the range the system hands out to outgoing connections (32768 and up), so that
        /// none of those takes it before the server binds it; another test's server still may: then it is chosen again.
        /// </summary>
        private void TakeFreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, Random.Shared.Next(20000, 32000));
                try
                {
                    listener.Start();
                }
                catch (SocketException)
                {
                    continue;
                }
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                BaseUrl = $"http://127.0.0.1:{Port}";
                return;
            }
        }

        public async Task InitializeAsync()
        {
            Directory.CreateDirectory(RootStoragePath);
            File.Copy(Path.Combine(ProjectDir, "appsettings.json"), Path.Combine(ContentRoot, "appsettings.json"));

            try
            {
                for (var attempt = 1; ; attempt++)
                {
                    StartProcess();
                    try
                    {
                        await WaitUntilAnswering();
                        break;
                    }
                    catch (InvalidOperationException) when (attempt < 5 && Output.Contains("address already in use"))
                    {
                        // the port was taken between choosing it and the server binding it: choose again
                        _Process.Dispose();
                        lock (_Output) _Output.Clear();
                        TakeFreePort();
                    }
                }
                if (RunsFirstSetup)
                {
                    await RunFirstSetupAsync();
                }
            }
            catch (Exception e)
            {
                var output = Output;
                await DisposeAsync();
                throw new InvalidOperationException($"{e.Message}\nServer output:\n{output}", e);
            }
        }

        private void StartProcess()
        {
            var serverDll = typeof(zalledor.Core.Program).Assembly.Location;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = ContentRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[]
                     {
                         serverDll,
                         "--contentRoot", ContentRoot,
                         "--webroot", Path.Combine(ProjectDir, "wwwroot"),
                         $"--Kestrel:Endpoints:Http:Url={BaseUrl}",
                         $"--HttpPort={Port}",
                         $"--RootStoragePath={RootStoragePath}",
                     }.Concat(ExtraArguments))
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["ASPNETCORE_ENVIRONMENT"] = "Production";
            start.Environment.Remove("DOTNET_ENVIRONMENT");
            ConfigureStart(start);

            _Process = new Process { StartInfo = start };
            _Process.OutputDataReceived += (_, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.ErrorDataReceived += (_, e) => { lock (_Output) _Output.AppendLine(e.Data); };
            _Process.Start();
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
        }

        private async Task WaitUntilAnswering()
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var until = DateTime.UtcNow.AddSeconds(120);
            while (DateTime.UtcNow < until)
            {
                if (_Process.HasExited)
                {
                    _Process.WaitForExit();
                    throw new InvalidOperationException($"The server exited with code {_Process.ExitCode}.");
                }
                try
                {
                    await client.GetAsync(BaseUrl + "/status");
                    return;
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(250);
                }
            }
            throw new TimeoutException($"The server did not answer on {BaseUrl}.");
        }

        /// <summary>The database connection fields the setup/* requests take (no Database: the server itself).</summary>
        public static List<(string, string)> DbForm(string database = null, string password = DbPassword)
        {
            var form = new List<(string, string)>
            {
                ("Dialect", "MySql"), ("Hostname", DbHost), ("Port", DbPort.ToString()), ("User", DbUser), ("Password", password),
            };
            if (database != null)
            {
                form.Add(("Database", database));
            }
            return form;
        }

        /// <summary>First setup as the setup page runs it; each step must answer success.</summary>
        public async Task RunFirstSetupAsync()
        {
            using var client = CreateClient();
            await ExpectSuccess(client, "setup/CheckConnection", DbForm());
            await ExpectSuccess(client, "setup/CreateDatabase", DbForm(DbName));
            await ExpectSuccess(client, "setup/SetAdmin", DbForm(DbName).Concat(new[] { ("adminEmail", AdminEmail), ("adminPassword", AdminPassword) }));
            await ExpectSuccess(client, "setup/SaveSettings", DbForm(DbName));
        }

        /// <summary>A client of its own (own cookies) that sends the Origin header of the host, as the front end does.</summary>
        public HttpClient CreateClient()
        {
            var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            var client = new HttpClient(handler) { BaseAddress = new Uri(BaseUrl + "/"), Timeout = TimeSpan.FromSeconds(100) };
            client.DefaultRequestHeaders.Add("Origin", BaseUrl);
            return client;
        }

        /// <summary>Logs in through user/DoLogin (clear-text password); the client keeps the auth cookies.</summary>
        public async Task<HttpClient> LoginAsync(string email, string password)
        {
            var client = CreateClient();
            await ExpectSuccess(client, "user/DoLogin", new[] { ("loginEmail", email), ("loginPassword", password), ("clearPass", "true") });
            return client;
        }

        public Task<HttpClient> LoginAsAdminAsync() => LoginAsync(AdminEmail, AdminPassword);

        /// <summary>
        /// The admin adds an account to the organization through admin/AddAccounts (no SMTP: the admin's password
        /// is used). accessLevel is a User.UserType value (3 = member), cloudRole a User.UserCloudRole (1 = author).
        /// </summary>
        public async Task CreateUserAsync(string email, string password, int accessLevel = 3, int cloudRole = 1)
        {
            using var admin = await LoginAsAdminAsync();
            await ExpectSuccess(admin, "admin/AddAccounts", new[]
            {
                ("userEmails", email), ("useSaml", "false"), ("password", password), ("accessLevel", accessLevel.ToString()),
                ("quaratiaRpRole", "0"), ("pending", "false"), ("assignSeats", "false"), ("cloudRole", cloudRole.ToString()),
            });
        }

        /// <summary>A new member with an e-mail of its own and UserPassword, signed in; Id is the user's (their workspace's owner).</summary>
        public async Task<(HttpClient Client, string Email, string Id)> NewUserAsync()
        {
            var email = $"u{Guid.NewGuid():N}@example.com";
            await CreateUserAsync(email, UserPassword);
            var client = await LoginAsync(email, UserPassword);
            return (client, email, (await DefaultWorkspaceAsync(client)).Value<string>("OwnerId"));
        }

        /// <summary>The signed-in user's default workspace as fs/GetUserWorkspaces lists it.</summary>
        public static async Task<JToken> DefaultWorkspaceAsync(HttpClient client) =>
            (await GetJsonAsync(client, "fs/GetUserWorkspaces"))["data"]["Filesystems"].First(f => f.Value<bool>("IsDefaultFs"));

        public static async Task<string> OrganizationIdAsync(HttpClient client) =>
            (await DefaultWorkspaceAsync(client)).Value<string>("SubInstanceId");

        public async Task<MySqlConnection> OpenDbAsync()
        {
            var connection = new MySqlConnection(DbConnectionString);
            await connection.OpenAsync();
            return connection;
        }

        /// <summary>POSTs a form and returns the JSON answer (throws with the body when it is not JSON).</summary>
        public static async Task<JObject> PostAsync(HttpClient client, string path, IEnumerable<(string Key, string Value)> form)
        {
            var content = new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));
            using var response = await client.PostAsync(path, content);
            return await ReadJson(response, path);
        }

        public static async Task<JObject> GetJsonAsync(HttpClient client, string path)
        {
            using var response = await client.GetAsync(path);
            return await ReadJson(response, path);
        }

        /// <summary>POSTs and fails with the server's message unless the answer says success.</summary>
        public static async Task<JObject> ExpectSuccess(HttpClient client, string path, IEnumerable<(string Key, string Value)> form)
        {
            var json = await PostAsync(client, path, form);
            if (json.Value<bool?>("success") != true)
            {
                throw new InvalidOperationException($"{path} failed: {json}");
            }
            return json;
        }

        private static async Task<JObject> ReadJson(HttpResponseMessage response, string path)
        {
            var body = await response.Content.ReadAsStringAsync();
            try
            {
                return JObject.Parse(body);
            }
            catch (Exception)
            {
                throw new InvalidOperationException($"{path}: {(int)response.StatusCode} with no JSON: {body}");
            }
        }

        public async Task DisposeAsync()
        {
            if (_Process != null && !_Process.HasExited)
            {
                _Process.Kill(entireProcessTree: true);
                await _Process.WaitForExitAsync();
            }
            _Process?.Dispose();
            _Process = null;

            await using (var connection = new MySqlConnection($"Server={DbHost};Port={DbPort};User ID={DbUser};Password={DbPassword}"))
            {
                await connection.OpenAsync();
                using var command = connection.CreateCommand();
                command.CommandText = $"DROP DATABASE IF EXISTS `{DbName}`";
                await command.ExecuteNonQueryAsync();
            }

            if (Directory.Exists(ContentRoot))
            {
                Directory.Delete(ContentRoot, true);
            }
        }
    }

    /// <summary>A server left in its setup state: no database configured, every setup/* request open.</summary>
    public class UnconfiguredZalledorServer : ZalledorServer
    {
        protected override bool RunsFirstSetup => false;
    }
}
