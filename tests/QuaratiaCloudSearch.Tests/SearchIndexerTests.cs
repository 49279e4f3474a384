/*
 * Tests the search indexer from end to end, against the queue, the database and the search store
 * held by a shared fixture. Each queue test seeds nodes, creates its own queue and sends JSON
 * index requests to it. It then starts the worker process with that queue's arguments and polls
 * until the search store or the queue reaches the expected state. The last test builds an
 * `Indexer` in-process to check version ordering without a worker.
 */
using Microsoft.Extensions.DependencyInjection;
using Quaratia.Cloud.Search.Ingestion;
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Config;
using Xunit;

namespace Quaratia.Cloud.Search.Tests;

/// <summary>
/// `IClassFixture` gives all tests in this class one fixture instance, so each test creates its own
/// queue and its own uniquely named nodes rather than sharing state.
/// </summary>
public class SearchIndexerTests : IClassFixture<SearchIndexerFixture>
{
    private readonly SearchIndexerFixture _Fixture;

    public SearchIndexerTests(SearchIndexerFixture fixture)
    {
        _Fixture = fixture;
    }

    [Fact]
    public async Task CreateMessage_IsHydratedFromTheDatabase_Indexed_Found_AndAcknowledged()
    {
        var node = _Fixture.AddNode(_Fixture.Folder, "Quarterly plan");
        var queue = await _Fixture.CreateQueue("create");
        // The message is queued before the worker starts, so it is already waiting when the worker
        // begins reading.
        await _Fixture.Send(queue, _Fixture.NodeRequest(RequestType.Create, node).ToJsonString());

        using var worker = SearchIndexerFixture.Start(_Fixture.Arguments(queue));
        // `WaitFor` polls the first delegate until the predicate holds; the label names what was
        // awaited if it times out.
        var document = await SearchIndexerFixture.WaitFor(() => _Fixture.FindNode("Quarterly plan"), d => d != null, "the created document");

        Assert.Equal("/Team Space/Plans/Quarterly plan", document.StringPath);
        // The id path lists root, folder and node in that order, matching the segments of
        // `StringPath` above.
        Assert.Equal([_Fixture.Root.Id, _Fixture.Folder.Id, node.Id], document.Path);
        Assert.Equal(_Fixture.Filesystem.Id, document.FilesystemId);
        Assert.Equal(NodeType.Project, document.NodeType);
        // Zero messages left means the worker acknowledged the message after indexing it; the
        // worker output is added to the label so a timeout shows its log.
        await SearchIndexerFixture.WaitFor(() => _Fixture.MessagesLeft(queue), n => n == 0, "the acknowledgement\n" + worker.Output);
    }

    [Fact]
    public async Task MarkDeleted_ThenCleanup_RemovesOnlyDocumentsDeletedLongEnoughAgo()
    {
        var old = _Fixture.AddNode(_Fixture.Folder, "Old notes");
        var recent = _Fixture.AddNode(_Fixture.Folder, "Recent notes");
        var queue = await _Fixture.CreateQueue("cleanup");
        // The worker lives only inside this block, so it is stopped before the separate cleanup
        // run starts.
        using (var worker = SearchIndexerFixture.Start(_Fixture.Arguments(queue)))
        {
            await _Fixture.Send(queue, _Fixture.NodeRequest(RequestType.Create, old).ToJsonString());
            await _Fixture.Send(queue, _Fixture.NodeRequest(RequestType.Create, recent).ToJsonString());
            // Only the second document is awaited; the check on "Old notes" below relies on the
            // earlier message having been handled by then.
            await SearchIndexerFixture.WaitFor(() => _Fixture.FindNode("Recent notes"), d => d != null, "the created documents\n" + worker.Output);

            // 40 days ago against 2 days ago: cleanup must remove the first and keep the second,
            // so its age cutoff has to fall between the two for this test to pass.
            await _Fixture.Send(queue, _Fixture.NodeRequest(RequestType.MarkDeleted, old, DateTime.UtcNow.AddDays(-40)).ToJsonString());
            await _Fixture.Send(queue, _Fixture.NodeRequest(RequestType.MarkDeleted, recent, DateTime.UtcNow.AddDays(-2)).ToJsonString());
            await SearchIndexerFixture.WaitFor(() => _Fixture.FindNode("Recent notes"), d => d?.DeletedOn != null, "the deletion marks\n" + worker.Output);
            Assert.NotNull((await _Fixture.FindNode("Old notes")).DeletedOn);
        }

        // The extra "cleanup" argument runs a one-shot pass whose exit code and log line are
        // checked below.
        using var cleanup = SearchIndexerFixture.Start(_Fixture.Arguments(queue, "cleanup"));
        Assert.Equal(0, await cleanup.WaitForExit());
        Assert.Contains("deleted 1 documents", cleanup.Output);
        Assert.Null(await _Fixture.FindNode("Old notes"));
        Assert.NotNull(await _Fixture.FindNode("Recent notes"));
    }

    [Fact]
    public async Task UnreadableMessage_IsLeftOnTheQueue_WhileTheNextOneIsProcessed()
    {
        var node = _Fixture.AddNode(_Fixture.Folder, "After the bad one");
        var queue = await _Fixture.CreateQueue("malformed");
        // "null" is valid JSON but yields no request, so the worker logs it and never acknowledges
        // it.
        await _Fixture.Send(queue, "null");
        await _Fixture.Send(queue, _Fixture.NodeRequest(RequestType.Create, node).ToJsonString());

        using var worker = SearchIndexerFixture.Start(_Fixture.Arguments(queue));
        await SearchIndexerFixture.WaitFor(() => _Fixture.FindNode("After the bad one"), d => d != null, "the valid message\n" + worker.Output);
        // Exactly one message left shows that the valid message was acknowledged while the
        // unreadable one stayed on the queue.
        await SearchIndexerFixture.WaitFor(() => _Fixture.MessagesLeft(queue), n => n == 1, "only the unreadable message left");
        Assert.Contains("Could not deserialize index request: null", worker.Output);
    }

    [Fact]
    public async Task Update_NotNewerThanTheIndexedVersion_IsRejected()
    {
        // The indexer is built directly through DI with the fixture's search client, with
        // `UpdateRetries` set to 1.
        var indexer = new ServiceCollection().AddLogging().Configure<OpensearchConfig>(c => c.UpdateRetries = 1)
            .AddSingleton(_Fixture.Search).AddSingleton<Indexer>().BuildServiceProvider().GetRequiredService<Indexer>();
        var id = Guid.NewGuid().ToString();
        Assert.True(await indexer.Create(new NodeDocument { Id = id, Version = 10, Name = "Versioned", Subtitle = "first" }, default));

        // An update carrying the same version 10 is refused and leaves the stored subtitle
        // unchanged; version 11 is accepted.
        Assert.False(await indexer.Update(new NodeDocument { Id = id, Version = 10, Subtitle = "replayed" }, default));
        Assert.Equal("first", (await _Fixture.FindNode("Versioned")).Subtitle);
        Assert.True(await indexer.Update(new NodeDocument { Id = id, Version = 11, Subtitle = "newer" }, default));
        Assert.Equal("newer", (await _Fixture.FindNode("Versioned")).Subtitle);
    }
}
