/*
 * Tests search in two server setups. With default settings, deep search reports disabled and its
 * endpoint answers not found. The workspace search data then lists a file only once its workspace
 * is shared with the user. The deep-search fixture starts a local index service, creates its own
 * FIFO queue on a local SQS endpoint, starts the server pointed at both, and launches the indexer
 * as a separate process. Its tests poll search/DeepSearch until indexing catches up. SearchSpace
 * builds the workspace, folder and empty prototype that both setups search for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    // Search. On-prem with the shipped settings (OpensearchConfig:DeepSearchMode unset = None) deep
    // search is off and the workspace search reads the database; with deep search on, the index requests go through
    // SQS to the search indexer (007), which fills the index service that search/DeepSearch queries.
    public class SearchJobsTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public SearchJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task OnPremDeepSearchIsOffAndWorkspaceSearchReadsTheDatabase()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // EnabledForUser and a 404 from DeepSearch must agree that deep search is off.
            Assert.False((await ZalledorServer.GetJsonAsync(admin, "search/EnabledForUser"))["data"].Value<bool>("enabled"));
            using (var deep = await admin.GetAsync("search/DeepSearch?searchQuery=Launch"))
            {
                Assert.Equal(HttpStatusCode.NotFound, deep.StatusCode);
            }

            var (fs, folder) = await SearchSpace.Create(admin, "Orion Space", "Plans", "Launch Page");
            await _Server.CreateUserAsync("searcher@example.com", "Srch-Passw0rd!1");
            using var bob = await _Server.LoginAsync("searcher@example.com", "Srch-Passw0rd!1");
            // Before the share, the new user's search data lacks the file, so its later appearance
            // comes from the share alone.
            Assert.DoesNotContain("Launch Page", FileNames(await ZalledorServer.GetJsonAsync(bob, "fs/GetUserSearchData2")));

            await ZalledorServer.ExpectSuccess(admin, "fs/ShareFilesystem", new[] { ("filesystemId", fs), ("userEmails", "searcher@example.com") });
            var data = (await ZalledorServer.GetJsonAsync(bob, "fs/GetUserSearchData2"))["data"];
            // Entries are picked by FilesystemId, so entries from other workspaces the user can
            // see do not matter; Single fails if this workspace yields more than one.
            var file = data["Shortcuts"].Single(s => s["Shortcut"].Value<string>("FilesystemId") == fs);
            Assert.Equal("Launch Page", file["Shortcut"].Value<string>("Name"));
            // The path ends with the folder and file names, showing the file sits under the folder
            // SearchSpace made.
            Assert.EndsWith("/Plans/Launch Page", file.Value<string>("Path"));
            Assert.Equal(folder, data["Folders"].Single(f => f.Value<string>("FilesystemId") == fs)["Folder"].Value<string>("FolderId"));
        }

        /// <summary>
        /// Only shortcut names are taken, for the check before sharing.
        /// </summary>
        private static IEnumerable<string> FileNames(JObject searchData) =>
            searchData["data"]["Shortcuts"].Select(s => s["Shortcut"].Value<string>("Name"));
    }

    public class DeepSearchJobsTests : IClassFixture<DeepSearchZalledorServer>
    {
        private readonly DeepSearchZalledorServer _Server;

        public DeepSearchJobsTests(DeepSearchZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task DeepSearchFindsIndexedNamesInWorkspacesTheUserCanSee()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            Assert.True((await ZalledorServer.GetJsonAsync(admin, "search/EnabledForUser"))["data"].Value<bool>("enabled"));
            var (fs, folder) = await SearchSpace.Create(admin, "Aurora Space", "Nebula Folder", "Comet Page");

            // Each lookup waits for the indexer; project, workspace and folder names land in
            // separate result lists.
            var comet = await _Server.WaitForResults(admin, "Comet", "ProjectNameResults");
            Assert.Equal(fs, comet.Single().Value<string>("FilesystemId"));
            Assert.Equal(fs, (await _Server.WaitForResults(admin, "Aurora", "WorkspaceNameResults")).Single().Value<string>("FilesystemId"));

            // The rename must reach the index too; folder results carry the folder id under Id
            // rather than FilesystemId.
            await ZalledorServer.ExpectSuccess(admin, "fs/RenameFolder", new[] { ("folderId", folder), ("name", "Quasar Folder") });
            Assert.Equal(folder, (await _Server.WaitForResults(admin, "Quasar", "FolderNameResults")).Single().Value<string>("Id"));

            await _Server.CreateUserAsync("outsider@example.com", "Outs-Passw0rd!1");
            using var outsider = await _Server.LoginAsync("outsider@example.com", "Outs-Passw0rd!1");
            // One immediate query suffices for the outsider: the admin already found Comet, so the
            // index holds it, and the empty list comes from access filtering.
            var none = await ZalledorServer.GetJsonAsync(outsider, "search/DeepSearch?searchQuery=Comet");
            Assert.Empty(none["ProjectNameResults"]);
        }

        [Fact]
        public async Task AnEmptyQueryFindsNothing()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var results = await ZalledorServer.GetJsonAsync(admin, "search/DeepSearch?searchQuery=");
            // Every array-valued property of the response must be empty; properties that are not
            // arrays are skipped.
            Assert.All(results.Properties().Where(p => p.Value is JArray), p => Assert.Empty(p.Value));
        }
    }

    internal static class SearchSpace
    {
        /// <summary>A workspace of the admin's organization with a folder that holds one empty prototype.</summary>
        public static async Task<(string FilesystemId, string FolderId)> Create(HttpClient admin, string workspace, string folder, string file)
        {
            var organizationId = await ZalledorServer.OrganizationIdAsync(admin);
            var created = await ZalledorServer.ExpectSuccess(admin, "fs/CreateFilesystem", new[] { ("Name", workspace), ("OrganizationId", organizationId), ("organizationId", organizationId) });
            var fs = created["data"]["FilesystemInfo"].Value<string>("FilesystemId");
            var folderId = (await ZalledorServer.ExpectSuccess(admin, "fs/CreateFolder", new[] { ("filesystemId", fs), ("Name", folder) }))["data"].Value<string>("FolderId");
            // The prototype is placed by folderId rather than filesystemId, so it lands inside the
            // new folder.
            await ZalledorServer.ExpectSuccess(admin, "prototype/CreateEmpty/-", new[] { ("folderId", folderId), ("Name", file) });
            return (fs, folderId);
        }
    }

    /// <summary>
    /// The server with deep search on: the index service stand-in (stubs/OpenSearch.Server) hosted in the test on a
    /// free port, a FIFO queue of its own on moto's SQS (127.0.0.1:4566) that the server's SqsIndexQueue sends to, and
    /// the search indexer (007, Quaratia.Cloud.Search.dll) run as its own program against the server's database.
    /// </summary>
    public class DeepSearchZalledorServer : ZalledorServer, IAsyncLifetime
    {
        private const string Moto = "http://127.0.0.1:4566";
        /// <summary>
        /// Fixed test credentials and region us-east-1 on the local endpoint; the server's
        /// LocalStack arguments pass the same values.
        /// </summary>
        private readonly AmazonSQSClient _Sqs = new(new BasicAWSCredentials("test", "test"), new AmazonSQSConfig { ServiceURL = Moto, AuthenticationRegion = "us-east-1" });
        /// <summary>
        /// Collects the indexer's stdout and stderr; the output handlers run on other threads, so
        /// every append and the read in WaitForResults lock it.
        /// </summary>
        private readonly StringBuilder _IndexerOutput = new();
        private WebApplication _IndexService;
        private Process _Indexer;
        private string _ClusterUri;
        private string _QueueUrl;

        /// <summary>
        /// Overrides the base's extra arguments and is also appended to the indexer's command line;
        /// it reads _ClusterUri and _QueueUrl, so it is only valid after InitializeAsync has set
        /// them.
        /// </summary>
        protected override IEnumerable<string> ExtraArguments => new[]
        {
            "--OpensearchConfig:DeepSearchMode=Enabled", $"--OpensearchConfig:ClusterUri={_ClusterUri}", "--OpensearchConfig:UseBasicAuth=true",
            "--OpensearchConfig:Username=admin", "--OpensearchConfig:Password=admin", $"--OpensearchConfig:QueueUrl={_QueueUrl}",
            "--LocalStack:UseLocalStack=true", "--LocalStack:Config:LocalStackHost=127.0.0.1", "--LocalStack:Config:EdgePort=4566",
            "--LocalStack:Session:RegionName=us-east-1", "--LocalStack:Session:AwsAccessKeyId=test", "--LocalStack:Session:AwsAccessKey=test",
        };

        async Task IAsyncLifetime.InitializeAsync()
        {
            // The server's appsettings.json beside the tests names its own port: the endpoint given here wins over it.
            _IndexService = OpenSearch.Server.Program.Build(new[] { "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0" });
            await _IndexService.StartAsync();
            _ClusterUri = _IndexService.Urls.First();
            // SqsIndexQueue sends with a MessageGroupId: a FIFO queue.
            _QueueUrl = (await _Sqs.CreateQueueAsync(new CreateQueueRequest
            {
                QueueName = $"zs-{DbName}.fifo",
                Attributes = new Dictionary<string, string> { ["FifoQueue"] = "true", ["ContentBasedDeduplication"] = "true" },
            })).QueueUrl;

            // The server starts only now, after both URLs exist for ExtraArguments; the indexer is
            // launched after it against the same database.
            await InitializeAsync();

            // Run with this test assembly's runtime settings and dependency list, as the indexer's own tests do.
            var directory = AppContext.BaseDirectory;
            // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise
            // dotnet is looked up on the path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            // ArgumentList passes each argument unquoted and intact, including the connection
            // string; ExtraArguments gives the indexer the server's search and queue settings, and
            // PollingSeconds 1 keeps the waits short.
            foreach (var arg in new[]
                     {
                         "exec", "--runtimeconfig", Path.Combine(directory, "zalledor.Tests.runtimeconfig.json"),
                         "--depsfile", Path.Combine(directory, "zalledor.Tests.deps.json"), Path.Combine(directory, "Quaratia.Cloud.Search.dll"),
                         "--ConnectionStrings:ApplicationServices=" + DbConnectionString,
                         "--DbDialect=MySql", "--OpensearchConfig:PollingSeconds=1",
                     }.Concat(ExtraArguments))
            {
                start.ArgumentList.Add(arg);
            }
            _Indexer = Process.Start(start);
            _Indexer.OutputDataReceived += (_, e) => { lock (_IndexerOutput) _IndexerOutput.AppendLine(e.Data); };
            _Indexer.ErrorDataReceived += (_, e) => { lock (_IndexerOutput) _IndexerOutput.AppendLine(e.Data); };
            // Reading starts after both handlers are attached; draining the pipes keeps a full
            // output buffer from blocking the indexer.
            _Indexer.BeginOutputReadLine();
            _Indexer.BeginErrorReadLine();
        }

        /// <summary>Asks search/DeepSearch until the named result list has an entry (the indexer works behind a queue).</summary>
        public async Task<JArray> WaitForResults(HttpClient client, string query, string list)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // The query is escaped for the URL, and the named list is read straight from the
                // response's top level.
                var results = (JArray)(await GetJsonAsync(client, $"search/DeepSearch?searchQuery={Uri.EscapeDataString(query)}"))[list];
                if (results.Count > 0)
                {
                    return results;
                }
                // After 60 seconds the wait fails with both the indexer's and the server's output
                // in the message; until then it retries every 250 ms.
                if (watch.Elapsed.TotalSeconds > 60)
                {
                    string indexer;
                    // Copied under the lock because the output handlers may still be appending.
                    lock (_IndexerOutput) indexer = _IndexerOutput.ToString();
                    throw new TimeoutException($"No {list} for '{query}'.\nIndexer output:\n{indexer}\nServer output:\n{Output}");
                }
                await Task.Delay(250);
            }
        }

        async Task IAsyncLifetime.DisposeAsync()
        {
            // The whole process tree is killed and awaited before the server and index service it
            // uses are torn down.
            if (_Indexer != null && !_Indexer.HasExited)
            {
                _Indexer.Kill(entireProcessTree: true);
                await _Indexer.WaitForExitAsync();
            }
            _Indexer?.Dispose();
            await DisposeAsync();
            // Null checks cover an InitializeAsync that failed partway and left later fields
            // unset.
            if (_IndexService != null)
            {
                await _IndexService.StopAsync();
            }
            if (_QueueUrl != null)
            {
                await _Sqs.DeleteQueueAsync(_QueueUrl);
            }
        }
    }
}
