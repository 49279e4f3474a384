/*
 * A ShortcutChild record that reports its static IndexName as TargetIndex; Text is full-text
 * indexed with character offsets recorded.
 */
using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Shared.Model;

public record PublishNoteDocument : ShortcutChild, IIndexable
{
    [Ignore]
    public static string IndexName => "cloud-scc-note";

    public override string TargetIndex => IndexName;

    [Text(Name = nameof(Text), IndexOptions = IndexOptions.Offsets)]
    public required string? Text { get; init; }

}
