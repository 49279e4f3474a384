/*
 * Sets up and tears down what the search indexer tests run against, and wraps the indexer program
 * as a child process. InitializeAsync creates a new database, points global configuration at it,
 * builds the schema, and stores a filesystem with a root and a "Plans" folder. It then starts the
 * index service on a loopback port and builds an OpenSearch client for it. Tests add file nodes,
 * create queues, send index requests, start the indexer with Arguments aimed at the same database,
 * service and queue, and poll with WaitFor. DisposeAsync stops the service, deletes the queues it
 * made and drops the database.
 */
using System.Diagnostics;
using System.Text;
using Amazon.Runtime;
using Amazon.SQS;
using Amazon.SQS.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenSearch.Client;
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Admin;
using ValdeRo.Config;
using ValdeRo.Config.Extensions;
using ValdeRo.Model.NH;
using Xunit;

namespace Quaratia.Cloud.Search.Tests;

/// <summary>
/// A fresh MariaDB database made through DbManager with a small filesystem tree, the loopback
/// index service on a free port, and moto's SQS on 127.0.0.1:4566. The indexer runs as its own
/// program (Quaratia.Cloud.Search.dll) against them.
/// </summary>
public sealed class SearchIndexerFixture : IAsyncLifetime
{
    /// <summary>
    /// Server connection without a database, used to create and drop the test database.
    /// </summary>
    private const string SERVER = "Server=127.0.0.1;Port=3306;User ID=test;Password=test";
    private const string MOTO = "http://127.0.0.1:4566";

    private WebApplication _IndexService;
    private readonly List<string> _Queues = new();

    /// <summary>
    /// "t_search_" is 9 characters, so cutting to 20 keeps 11 hex digits of a new GUID for each
    /// fixture.
    /// </summary>
    public string DbName { get; } = $"t_search_{Guid.NewGuid():N}"[..20];
    public string ConnectionString => $"{SERVER};Database={DbName}";
    /// <summary>
    /// Set only after the index service has started and its port is known.
    /// </summary>
    public string ClusterUri { get; private set; }
    /// <summary>
    /// Fixed "test" credentials and a region for request signing against moto.
    /// </summary>
    public IAmazonSQS Sqs { get; } = new AmazonSQSClient(new BasicAWSCredentials("test", "test"), new AmazonSQSConfig { ServiceURL = MOTO, AuthenticationRegion = "us-east-1" });
    public IOpenSearchClient Search { get; private set; }

    public Filesystem Filesystem { get; private set; }
    public FilesystemNode Root { get; private set; }
    public FilesystemNode Folder { get; private set; }

    public async Task InitializeAsync()
    {
        // Connects first without a database to create it, then switches to the new database.
        var manager = new DbManager { Dialect = DbDialect.MySql, UserConnectionString = SERVER };
        await manager.CreateDatabase(DbName);
        manager.UserConnectionString = ConnectionString;
        // The configuration is set after the database exists and before the schema and sessions
        // below are made.
        AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DbDialect"] = "MySql",
            ["ConnectionStrings:ApplicationServices"] = ConnectionString
        }).Build(), true);
        await manager.InitializeSchema();

        using (var session = Db.CreateSession())
        using (var tx = session.BeginTransaction())
        {
            // Saved before any node, since every node refers to it.
            Filesystem = new Filesystem { Id = Guid.NewGuid(), Name = "Team Space", CreatedOn = DateTime.UtcNow };
            session.Save(Filesystem);
            // The root has an empty name and no parent; "Plans" sits under it.
            Root = AddNode(session, null, "", FilesystemNode.Type.Folder);
            Folder = AddNode(session, Root, "Plans", FilesystemNode.Type.Folder);
            tx.Commit();
        }

        // Port 0 lets the system choose; Urls is read after StartAsync, when it holds the bound
        // address.
        _IndexService = OpenSearch.Server.Program.Build([]);
        _IndexService.Urls.Add("http://127.0.0.1:0");
        await _IndexService.StartAsync();
        ClusterUri = _IndexService.Urls.First();

        var services = new ServiceCollection();
        // The same address and basic-auth settings that Arguments passes to the indexer.
        services.AddSingleton(Options.Create(new OpensearchConfig { ClusterUri = new Uri(ClusterUri), UseBasicAuth = true, Username = "admin", Password = "admin" }));
        services.AddOpensearchClient();
        Search = services.BuildServiceProvider().GetRequiredService<IOpenSearchClient>();
    }

    /// <summary>
    /// Each call uses its own session and transaction, commits, and always adds a File node.
    /// </summary>
    public FilesystemNode AddNode(FilesystemNode parent, string name)
    {
        using var session = Db.CreateSession();
        using var tx = session.BeginTransaction();
        var node = AddNode(session, parent, name, FilesystemNode.Type.File);
        tx.Commit();
        return node;
    }

    /// <summary>
    /// Saves without committing; the caller owns the transaction.
    /// </summary>
    private FilesystemNode AddNode(NHibernate.ISession session, FilesystemNode parent, string name, FilesystemNode.Type type)
    {
        var node = new FilesystemNode { Id = Guid.NewGuid(), Filesystem = Filesystem, Parent = parent, Name = name, NodeType = type, CreatedOn = DateTime.UtcNow };
        session.Save(node);
        return node;
    }

    public async Task<string> CreateQueue(string name)
    {
        // Cut to 40 characters. For the name "index", "search-index-" takes 13, leaving 27 of the
        // 32 hex digits.
        var response = await Sqs.CreateQueueAsync($"search-{name}-{Guid.NewGuid():N}"[..40]);
        // Recorded so DisposeAsync can delete it.
        _Queues.Add(response.QueueUrl);
        return response.QueueUrl;
    }

    /// <summary>Messages still on the queue, visible or in flight.</summary>
    public async Task<int> MessagesLeft(string queueUrl)
    {
        var attributes = await Sqs.GetQueueAttributesAsync(queueUrl, ["ApproximateNumberOfMessages", "ApproximateNumberOfMessagesNotVisible"]);
        // Counts both visible messages and those received but not yet deleted, so a message still
        // being handled counts as left.
        return attributes.ApproximateNumberOfMessages + attributes.ApproximateNumberOfMessagesNotVisible;
    }

    public Task Send(string queueUrl, string body) => Sqs.SendMessageAsync(queueUrl, body);

    /// <summary>
    /// Every request describes a Project of Document type with no organization; deletedOn is null
    /// unless given.
    /// </summary>
    public NodeIndexRequest NodeRequest(RequestType type, FilesystemNode node, DateTime? deletedOn = null) => new()
    {
        RequestType = type,
        Id = node.Id.ToString(),
        NodeType = NodeType.Project,
        Name = node.Name,
        FilesystemId = Filesystem.Id,
        OrganizationId = null,
        FileType = ShortcutType.Document,
        CreatedOn = node.CreatedOn,
        DeletedOn = deletedOn
    };

    public async Task<NodeDocument> FindNode(string name)
    {
        // Exact match on the keyword field across all indices.
        var response = await Search.SearchAsync<OpensearchDocument>(s => s
            .Index(Indices.Index(OpensearchDocument.ALL_INDICES))
            .Query(q => q.Term(t => t.Field("Name.keyword").Value(name))));
        Assert.True(response.IsValid, response.DebugInformation);
        // Null while the node is not indexed; SingleOrDefault throws if two node documents share
        // the name.
        return response.Documents.OfType<NodeDocument>().SingleOrDefault();
    }

    /// <summary>
    /// Probes before checking the time, so there is at least one probe. Each failed check waits 250
    /// ms, and the method throws TimeoutException once more than the given seconds have passed.
    /// </summary>
    public static async Task<T> WaitFor<T>(Func<Task<T>> probe, Func<T, bool> done, string what, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (true)
        {
            var value = await probe();
            if (done(value))
            {
                return value;
            }
            if (watch.Elapsed.TotalSeconds > seconds)
            {
                throw new TimeoutException($"Timed out waiting for {what}");
            }
            await Task.Delay(250);
        }
    }

    /// <summary>The program's command line: the given arguments, then the settings for this fixture.</summary>
    public string[] Arguments(string queueUrl, params string[] first) =>
    [
        .. first,
        $"--ConnectionStrings:ApplicationServices={ConnectionString}",
        "--DbDialect=MySql",
        "--LocalStack:UseLocalStack=true",
        "--LocalStack:Config:LocalStackHost=127.0.0.1",
        "--LocalStack:Config:EdgePort=4566",
        $"--OpensearchConfig:ClusterUri={ClusterUri}",
        "--OpensearchConfig:UseBasicAuth=true",
        $"--OpensearchConfig:QueueUrl={queueUrl}",
        "--OpensearchConfig:PollingSeconds=1",
        "--CleanupConfig:MinAgeDays=30"
    ];

    /// <summary>Starts the indexer program; the caller disposes the handle, which ends it.</summary>
    public static IndexerProcess Start(string[] arguments) => new(arguments);

    public async Task DisposeAsync()
    {
        // Null if InitializeAsync failed before starting the service.
        if (_IndexService != null)
        {
            await _IndexService.StopAsync();
        }
        foreach (var queue in _Queues)
        {
            await Sqs.DeleteQueueAsync(queue);
        }
        // Reconnects without a database, since the database being dropped cannot be the
        // connection's own.
        var manager = new DbManager { Dialect = DbDialect.MySql, UserConnectionString = SERVER };
        using var connection = await manager.OpenConnection();
        // IF EXISTS lets cleanup run even when creation failed.
        using var command = manager.CreateDbCommand($"DROP DATABASE IF EXISTS `{DbName}`", connection);
        await command.ExecuteNonQueryAsync();
    }
}

/// <summary>The indexer program (Quaratia.Cloud.Search.dll) run with dotnet, its output collected.</summary>
public sealed class IndexerProcess : IDisposable
{
    private readonly Process _Process;
    private readonly StringBuilder _Output = new();

    public IndexerProcess(string[] arguments)
    {
        // Run with this test assembly's runtime settings and dependency list: the program's own
        // list leaves out the hosting assemblies that the shared ASP.NET framework of the test
        // output (which hosts the index service) provides.
        var directory = AppContext.BaseDirectory;
        // Both streams are redirected so the output can be collected for failing tests.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory };
        // dotnet exec with an explicit runtime config and dependency file, both named after the
        // test assembly.
        info.ArgumentList.Add("exec");
        info.ArgumentList.Add("--runtimeconfig");
        info.ArgumentList.Add(Path.Combine(directory, "QuaratiaCloudSearch.Tests.runtimeconfig.json"));
        info.ArgumentList.Add("--depsfile");
        info.ArgumentList.Add(Path.Combine(directory, "QuaratiaCloudSearch.Tests.deps.json"));
        info.ArgumentList.Add(Path.Combine(directory, "Quaratia.Cloud.Search.dll"));
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        _Process = Process.Start(info)!;
        // Lines arrive on other threads, so appends take the lock. The final null Data at end of
        // stream adds an empty line.
        _Process.OutputDataReceived += (_, e) => { lock (_Output) _Output.AppendLine(e.Data); };
        _Process.ErrorDataReceived += (_, e) => { lock (_Output) _Output.AppendLine(e.Data); };
        // Reading starts only after both handlers are attached.
        _Process.BeginOutputReadLine();
        _Process.BeginErrorReadLine();
    }

    public string Output
    {
        get
        {
            // Takes a snapshot under the same lock the handlers use.
            lock (_Output) return _Output.ToString();
        }
    }

    /// <summary>Waits for the program to end by itself and returns its exit code.</summary>
    public async Task<int> WaitForExit(int seconds = 60)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        // If the program runs past the timeout, the cancelled token makes this throw, and the
        // process keeps running until Dispose.
        await _Process.WaitForExitAsync(timeout.Token);
        return _Process.ExitCode;
    }

    public void Dispose()
    {
        if (!_Process.HasExited)
        {
            // Kills the program and any children it started, then waits so it is gone before the
            // handle is released.
            _Process.Kill(entireProcessTree: true);
            _Process.WaitForExit();
        }
        _Process.Dispose();
    }
}
