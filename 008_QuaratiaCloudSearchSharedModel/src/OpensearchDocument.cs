namespace Quaratia.Cloud.Search.Shared.Model;

using System;
using System.Collections.Generic;
using OpenSearch.Client;

/// <summary>
/// Base record for every document written to the search indexes; each derived type supplies its
/// index through TargetIndex, and property names double as field names, so renaming a property
/// renames the stored field.
/// </summary>
public abstract record OpensearchDocument
{
    /// <summary>
    /// The prefix that will be appended to all index names
    /// </summary>
    public const string INDEX_PREFIX = "cloud-";
    /// <summary>
    /// The suffix appended to a field to get the Keyword version of a field
    /// </summary>
    public const string KEYWORD_SUFFIX = "keyword";
    /// <summary>
    /// Subfield under Name that holds the completion suggestions; the n-gram paths below are built
    /// on top of it.
    /// </summary>
    public const string SUGGESTION_FIELD = "suggestion";

    // Note: These should all match the expected Json property names

    public const string NAME_FIELD = nameof(NodeDocument.Name);
    /// <summary>
    /// Resolves to "Name.keyword", the exact-match subfield used for sorting and term queries on
    /// the name.
    /// </summary>
    public const string NAME_KEYWORD = NAME_FIELD + "." + KEYWORD_SUFFIX;

    /// <summary>
    /// Taken from the property name, so renaming PageDocument.TextFragments also changes this path
    /// and the nested mapping name that uses it.
    /// </summary>
    public const string TEXT_FRAG_FIELD = nameof(PageDocument.TextFragments);
    /// <summary>
    /// Taken from TextFragment.Text; renaming that property moves the field path built from it.
    /// </summary>
    public const string TEXT_FIELD = nameof(TextFragment.Text);

    /// <summary>
    /// Resolves to "TextFragments.Text", the path of the text inside the nested fragment objects of
    /// a page.
    /// </summary>
    public const string TEXT_FRAG_TEXT = TEXT_FRAG_FIELD + "." + TEXT_FIELD;

    /// <summary>
    /// An index that includes all indices that contain an OpensearchDocument.
    /// </summary>
    public static readonly IReadOnlyList<string> ALL_INDICES =
    [ NodeDocument.IndexName, PageDocument.IndexName, FeedbackDocument.IndexName, PublishNoteDocument.IndexName ];

    // See QuaratiaCloud.Search.Shared.Schema.Mapping.BuildMapping for more details on these values
    /// <summary>
    /// The Opensearch subfield for completion suggestions
    /// </summary>
    public static readonly string NAME_SUGGESTION_FIELD = GetNameFieldPath(SUGGESTION_FIELD);
    /// <summary>
    /// The Opensearch subfield for 2-gram completion suggestions
    /// </summary>
    public static readonly string NAME_2GRAM_FIELD = GetNameFieldPath(SUGGESTION_FIELD, "_2gram");
    /// <summary>
    /// The Opensearch subfield for 3-gram completion suggestions
    /// </summary>
    public static readonly string NAME_3GRAM_FIELD = GetNameFieldPath(SUGGESTION_FIELD, "_3gram");
    /// <summary>
    /// The Opensearch subfield for 3-gram prefix (index_prefix) completion suggestions
    /// </summary>
    public static readonly string NAME_3GRAM_PREFIX = GetNameFieldPath(SUGGESTION_FIELD, "_index_prefix");

    /// <summary>
    /// The order is most general first: the plain completion field, then the 2-gram, 3-gram and
    /// index-prefix subfields beneath it.
    /// </summary>
    public static readonly string[] NAME_SUGGESTION_FIELDS = [ NAME_SUGGESTION_FIELD, NAME_2GRAM_FIELD, NAME_3GRAM_FIELD, NAME_3GRAM_PREFIX ];

    /// <summary>
    /// Gets the field path for TextFragments.[fragField]
    /// </summary>
    public static string GetFragmentFieldPath(string fragField) => $"{TEXT_FRAG_FIELD}.{fragField}";
    /// <summary>
    /// Gets the field path for Name.[subField] (or Name.[subField].[ngramField])
    /// </summary>
    private static string GetNameFieldPath(string subField, string? ngramField = null) =>
        $"{NAME_FIELD}.{subField}{(ngramField != null ? $".{ngramField}" : "")}";

    // Note: These property names also specify the field names for Opensearch, so they must be in the format "camelCase"

    /// <summary>
    /// The target Opensearch index.
    /// Note: This is used purely to set the correct index when updating or adding, the index is not saved in the actual Json body.
    /// </summary>
    [Keyword(Index = false)]
    public abstract string TargetIndex { get; }

    /// <summary>
    /// Unique ID
    /// </summary>
    [Keyword(Normalizer = "lowercase")]
    public required string Id
    {
        get;
        // Ids are stored lowercased, so two ids differing only in case become the same document; a
        // null id throws here because the property is required and the value is dereferenced.
        init => field = value.ToLowerInvariant();
    }

    /// <summary> The source NodeId </summary>
    public Guid? NodeId { get; init; }
    /// <summary> The Filesystem the NodeId resides in </summary>
    public Guid? FilesystemId { get; init; }
    /// <summary> The Organization the NodeId resides in </summary>
    public Guid? OrganizationId { get; init; }

    /// <summary> The source ShortcutId (if present) </summary>
    [Keyword(Normalizer = "lowercase")]
    public string? Shortcut
    {
        get;
        // Unlike Id, a null shortcut is kept as null, and any other value is lowercased to match
        // the lowercase normalizer on the field.
        init => field = value?.ToLowerInvariant();
    }
    /// <summary> The source ShortcutId's shortcutId (if present) </summary>
    public Guid? ShortcutId { get; init; }
    /// <summary> The source ShortcutId's filetype (if present) </summary>
    public ShortcutType? FileType { get; init; }

    /// <summary>
    /// The path of the source node.
    /// </summary>
    public Guid[]? Path { get; init; }
    /// <summary>
    /// The string path of the source node, with levels seperated by '/'
    /// </summary>
    public string? StringPath { get; init; }

    /// <summary> The time when the NodeId was created </summary>
    public DateTime? CreatedOn { get; init; }
    /// <summary> The user who create the NodeId </summary>
    public Guid? CreatedBy { get; init; }
    /// <summary> The email of the user who create the NodeId </summary>
    [Keyword(Normalizer = "lowercase")]
    public string? CreatedByEmail { get; init; }

    /// <summary> The time when the NodeId was modified </summary>
    public DateTime? ModifiedOn { get; init; }
    /// <summary> The user who modified the NodeId </summary>
    public Guid? ModifiedBy { get; init; }
    /// <summary> The email of the user who modified the NodeId </summary>
    [Keyword(Normalizer = "lowercase")]
    public string? ModifiedByEmail { get; init; }

    /// <summary> The status assigned to the NodeId (if any) </summary>
    public Guid? Status { get; init; } = Guid.Empty;
    /// <summary> The time when the status was modified </summary>
    public DateTime? StatusModifiedOn { get; init; }

    /// <summary> The user assigned as the "assignee" for the NodeId (if any) </summary>
    public Guid? Assignee { get; init; } = Guid.Empty;
    /// <summary> The time when the assignee was modified </summary>
    public DateTime? AssigneeModifiedOn { get; init; }

    /// <summary> The time when the NodeId was deleted </summary>
    public DateTime? DeletedOn { get; init; }

    /// <summary> The version of the source document </summary>
    public required long Version { get; init; }
}

/// <summary>
/// Document for a node in the node index; it carries a name and a subtitle that can be searched
/// separately.
/// </summary>
public record NodeDocument : OpensearchDocument, IIndexable, INamedIndexable
{
    /// <summary>
    /// Name of the index
    /// </summary>
    [Ignore]
    public static string IndexName => "cloud-node";

    /// <inheritdoc />
    /// <summary>
    /// Index name property for use with indexing
    /// </summary>
    public override string TargetIndex => IndexName;

    /// <summary>
    /// The configured name for the subtitle field in OpenSearch
    /// </summary>
    public const string SUBTITLE_FIELD = nameof(Subtitle);

    /// <summary> For pages and areas, this is the name that appears in the tree and is editable </summary>
    public string? Name { get; init; }
    /// <summary> For pages and areas, this is the name of the descendant home page and cannot be edited </summary>
    [Text(Name = SUBTITLE_FIELD, IndexOptions = IndexOptions.Offsets)]
    public string? Subtitle { get; init; }

    /// <summary> The type of the node </summary>
    public NodeType? NodeType { get; init; }
}

/// <summary>
/// Document for a page, with one nested text fragment per upload; its index name starts with the
/// shortcut-children prefix.
/// </summary>
public record PageDocument : ShortcutChild, IIndexable, INamedIndexable
{
    /// <summary>
    /// Name of the index
    /// </summary>
    [Ignore]
    public static string IndexName => "cloud-scc-page";

    /// <inheritdoc />
    /// <summary>
    /// Index name property for use with indexing
    /// </summary>
    public override string TargetIndex => IndexName;

    /// <summary>
    /// The page type: Wireframe, Dspc or CutSheet
    /// </summary>
    public PageType? PageType { get; init; }
    /// <summary>
    /// The name of the page
    /// </summary>
    public string? Name { get; init; }
    /// <summary>
    /// Fragmented versions of the page (one per upload of a page)
    /// </summary>
    [Nested(Name = TEXT_FRAG_FIELD)]
    public TextFragment[]? TextFragments { get; init; }
}
/// <summary>
/// Base for documents that belong to a shortcut; their index names share the prefix defined here.
/// </summary>
public abstract record ShortcutChild : OpensearchDocument
{
    /// <summary>
    /// The prefix that will be appended to all "shortcut children" index names
    /// Note: This does not include the <see cref="INDEX_PREFIX"/>
    /// </summary>
    public const string SCC_INDEX_PREFIX = "cloud-scc-";
}
