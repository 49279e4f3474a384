/*
 * Immutable text fragment with its kind, text and optional target id, created by constructor,
 * initialiser or tuple.
 */
using System.Diagnostics.CodeAnalysis;

using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Shared.Model;

public readonly record struct TextFragment
{
    public TextFragment(FragmentType type, string text, Guid? targetId = null)
    {
        Type = type;
        Text = text;
        TargetId = targetId;
    }
        
    public required FragmentType Type { get; init; }

    [Text(Name = nameof(Text), IndexOptions = IndexOptions.Offsets)]
    public required string? Text { get; init; }

    public Guid? TargetId { get; init; }

    /// <summary>
    /// The int is cast straight to FragmentType, so -1 yields Unknown and undefined numbers pass
    /// through unchanged; TargetId stays null.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "Value Tuple names")]
    public static TextFragment FromTuple((int type, string text) tuple) =>
        new() { Type = (FragmentType)tuple.type, Text = tuple.text };
}
