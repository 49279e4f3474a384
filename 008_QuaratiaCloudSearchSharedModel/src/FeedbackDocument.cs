using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Feedback threads are stored in their own index, and the static IndexName satisfies IIndexable so
/// callers can resolve it without an instance.
/// </summary>
public record FeedbackDocument : ShortcutChild, IIndexable
{
    /// <summary>
    /// Ignored so the index name is never serialized as a field of the stored document.
    /// </summary>
    [Ignore]
    public static string IndexName => "cloud-scc-issue";

    public override string TargetIndex => IndexName;

    /// <summary>
    /// Offsets are indexed so search hits on the text can be highlighted without re-analysing it.
    /// </summary>
    [Text(Name = nameof(Text), IndexOptions = IndexOptions.Offsets)]
    public required string? Text { get; init; }
    
    // Issue Code is a human-readable identifier that is associated with each "issue" (comment thread) on a canvas object.
    [Keyword(Normalizer = "lowercase")] public required string IssueCode { get; init; }

    // Page Name can be null when we are dealing with canvas-level comments.
    public required string? PageName { get; init; }

    // Starting in version 2 this value will no longer be null for comments that reside on artboards. It will match the ArtboardId of the artboard it is associated with.
    // Package ID can be null, especially when dealing with artboards.
    public required Guid? PackageId { get; init; }

    // It may eventually be helpful to track whether an "issue" has been resolved.
    // This value should be null for comments.
    public required DateTime? ResolvedOn { get; init; }

    // Whether this feedback is a comment or an issue.
    public required FeedbackType? FeedbackType { get; init; }

    // The color of the annotation marker
    [Keyword]
    public required string? Color { get; init; }
}
