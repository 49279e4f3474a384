/*
 * Defines the messages that describe an item to be indexed, and serializes them to and from JSON
 * polymorphically. A shared abstract record holds the identity, ownership, audit, status and
 * deletion fields, and each derived record adds the fields for its own kind of item. ToJsonString
 * and FromJsonString both use the generated context's IndexRequest type info. As a result, the
 * concrete record's numeric discriminator is written on output and picks the record to build on
 * input. Every constructor stamps Timestamp with the current UTC ticks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaratia.Cloud.Search.Shared.Model;

[JsonDerivedType(typeof(NodeIndexRequest), typeDiscriminator: 1)]
[JsonDerivedType(typeof(PageIndexRequest), typeDiscriminator: 2)]
[JsonDerivedType(typeof(FeedbackIndexRequest), typeDiscriminator: 3)]
[JsonDerivedType(typeof(PublishNoteIndexRequest), typeDiscriminator: 4)]
public abstract record IndexRequest
{
    private static readonly JsonSerializerOptions OPTIONS = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Get-only and assigned only in the constructors, so it holds DateTime.UtcNow.Ticks
    /// (100-nanosecond units) from when this instance was built.
    /// </summary>
    public long Timestamp { get; }

    /// <summary>
    /// Required members such as this one must be set in every object initializer, or the code does
    /// not compile.
    /// </summary>
    public required RequestType RequestType { get; init; }

    public required string Id { get; init; }
    
    
    /// <summary>
    /// Required but nullable, so callers must set it explicitly even when it is null; it is written
    /// even when null, since a reader rejects a message without it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public required Guid? OrganizationId { get; init; }

    public required Guid FilesystemId { get; init; }

    public string? Shortcut { get; init; }

    public Guid? ShortcutId { get; init; }

    public ShortcutType? FileType { get; init; }


    public DateTime? CreatedOn { get; init; }

    public Guid? CreatedBy { get; init; }

    public string? CreatedByEmail { get; init; }


    public DateTime? ModifiedOn { get; init; }

    public Guid? ModifiedBy { get; init; }

    public string? ModifiedByEmail { get; init; }


    public Guid? Status { get; init; }

    public DateTime? StatusModifiedOn { get; init; }

    public Guid? Assignee { get; init; }

    public DateTime? AssigneeModifiedOn { get; init; }

    public DateTime? DeletedOn { get; init; }

    
    public string ToJsonString() => JsonSerializer.Serialize(this, IndexRequestJsonSerializerContext.Default.IndexRequest);

    /// <summary>
    /// Replaces the copy constructor the compiler would generate for with-expressions, so any
    /// property added to this record must also be copied here or copies will lose it.
    /// </summary>
    protected IndexRequest(IndexRequest original) : base()
    {
        // A copy made with a with-expression gets a fresh timestamp instead of keeping the
        // original's.
        this.Timestamp = DateTime.UtcNow.Ticks;
        this.RequestType = original.RequestType;
        this.Id = original.Id;
        this.OrganizationId = original.OrganizationId;
        this.FilesystemId = original.FilesystemId;
        this.Shortcut = original.Shortcut;
        this.ShortcutId = original.ShortcutId;
        this.FileType = original.FileType;
        this.CreatedOn = original.CreatedOn;
        this.CreatedBy = original.CreatedBy;
        this.CreatedByEmail = original.CreatedByEmail;
        this.ModifiedOn = original.ModifiedOn;
        this.ModifiedBy = original.ModifiedBy;
        this.ModifiedByEmail = original.ModifiedByEmail;
        this.Status = original.Status;
        this.StatusModifiedOn = original.StatusModifiedOn;
        this.Assignee = original.Assignee;
        this.AssigneeModifiedOn = original.AssigneeModifiedOn;
        this.DeletedOn = original.DeletedOn;
    }

    protected IndexRequest()
    {
        this.Timestamp = DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// Throws JsonException on malformed JSON; the discriminator value in the text selects which
    /// derived record is created.
    /// </summary>
    public static IndexRequest FromJsonString(string jsonString) => JsonSerializer.Deserialize(jsonString, IndexRequestJsonSerializerContext.Default.IndexRequest)!;
}

public record NodeIndexRequest : IndexRequest
{
    public string? Name { get; init; }
    
    public string? Subtitle { get; init; }

    public NodeType? NodeType { get; init; }

    public NodeIndexRequest()
    { }
}

/// <summary>
/// Common base that adds NodeId to the page and feedback requests below.
/// </summary>
public abstract record NodeChildIndexRequest : IndexRequest
{
    public Guid? NodeId { get; init; }

    protected NodeChildIndexRequest() : base()
    { }
}

public record PageIndexRequest : NodeChildIndexRequest
{
    public string? Name { get; init; }

    public PageType? PageType { get; init; }

    public TextFragment[]? TextFragments { get; init; }

    public PageIndexRequest() : base()
    { }
}

public record FeedbackIndexRequest : NodeChildIndexRequest
{
    public string? Text { get; init; }

    /// <summary>
    /// Together with FeedbackType, this is required on top of the base members, so a feedback
    /// request cannot be created without an issue code and a type.
    /// </summary>
    public required string IssueCode { get; init; }

    public string? PageName { get; init; }

    public Guid? PackageId { get; init; }

    public DateTime? ResolvedOn { get; init; }

    public required FeedbackType FeedbackType { get; init; }

    public string? Color { get; init; }
    
    public FeedbackIndexRequest() : base()
    { }
}
