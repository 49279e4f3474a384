/*
 * Checks that every index request subtype survives a trip to JSON and back as the same concrete
 * type with the same fields. It also checks that a `with` copy that trims a page's fragments keeps
 * the other request fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Quaratia.Cloud.Search.Shared.Model;
using Xunit;

namespace QuaratiaCloudSearchSharedModel.Tests;

public class IndexRequestJsonTests
{
    /// <summary>
    /// Random per run and shared by all sample messages, so the samples refer to the same
    /// filesystem and node.
    /// </summary>
    private static readonly Guid FS = Guid.NewGuid();
    private static readonly Guid NODE = Guid.NewGuid();

    /// <summary>
    /// One sample of each of four request subtypes, each with a different `RequestType`, including
    /// a null organization, an empty assignee and nested fragments. Each call builds new objects.
    /// </summary>
    public static IEnumerable<object[]> Messages() =>
    [
        [new NodeIndexRequest
        {
            RequestType = RequestType.Rename, Id = NODE.ToString(), OrganizationId = null, FilesystemId = FS,
            Name = "Site map", Subtitle = "Home", NodeType = NodeType.Project, FileType = ShortcutType.Expo,
            Shortcut = "ABC123", CreatedOn = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc), Assignee = Guid.Empty
        }],
        [new PageIndexRequest
        {
            RequestType = RequestType.Create, Id = IndexUtils.GetRpId("abc123", NODE), OrganizationId = Guid.NewGuid(),
            FilesystemId = FS, NodeId = NODE, Name = "Checkout", PageType = PageType.PrototypeAndDesign,
            TextFragments = [new() { Type = FragmentType.RpWidgetText, Text = "Pay now", TargetId = Guid.NewGuid() }, TextFragment.FromTuple((6, "Page note"))]
        }],
        [new FeedbackIndexRequest
        {
            RequestType = RequestType.Modify, Id = Guid.NewGuid().ToString(), OrganizationId = Guid.NewGuid(), FilesystemId = FS,
            IssueCode = "A-12", FeedbackType = FeedbackType.Comment, Text = "Looks off", ResolvedOn = DateTime.UtcNow, Color = "#ff0000"
        }],
        [new PublishNoteIndexRequest
        {
            RequestType = RequestType.MarkDeleted, Id = Guid.NewGuid().ToString(), OrganizationId = Guid.NewGuid(), FilesystemId = FS,
            NodeId = NODE, Text = "Release 2", DeletedOn = DateTime.UtcNow
        }],
    ];

    [Theory]
    [MemberData(nameof(Messages))]
    public void QueueMessageRoundTripsThroughItsJson(IndexRequest request)
    {
        // The re-serialized result is compared with the first JSON instead of field by field, so a
        // property dropped or altered in either direction fails the test.
        var json = request.ToJsonString();
        var read = IndexRequest.FromJsonString(json);

        // An exact type check, so reading back as the base type or as the wrong subtype fails.
        Assert.IsType(request.GetType(), read);
        // The timestamp is the time a request was made or read, so it is the one field not carried.
        Assert.True(JsonNode.DeepEquals(WithoutTimestamp(json), WithoutTimestamp(read.ToJsonString())), json);
    }

    [Fact]
    public void CopyWithFewerFragmentsKeepsTheRequestFields()
    {
        // Index 1 is the `PageIndexRequest` sample.
        var page = (PageIndexRequest)Messages().ElementAt(1)[0];

        // `[..1]` keeps only the first of the two fragments.
        var pruned = page with { TextFragments = page.TextFragments[..1] };

        Assert.Equal((page.RequestType, page.Id, page.OrganizationId, page.FilesystemId, page.NodeId, page.Name, page.PageType),
            (pruned.RequestType, pruned.Id, pruned.OrganizationId, pruned.FilesystemId, pruned.NodeId, pruned.Name, pruned.PageType));
    }

    private static JsonNode WithoutTimestamp(string json)
    {
        // `Remove` returns false rather than throwing when the property is absent.
        var node = JsonNode.Parse(json)!.AsObject();
        node.Remove("Timestamp");
        return node;
    }
}
