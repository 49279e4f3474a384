/*
 * Carries a publish note for indexing as a standalone object set through initializers, holding its
 * own request type and timestamp besides the metadata fields that IndexRequest takes through its
 * constructor.
 */
namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Request to add a publish note to the search index.
/// </summary>
public class PublishNoteIndexRequest
{
    public string Text { get; init; }

    public Guid? NodeId { get; init; }

    /// <summary>
    /// This is the only property with a public setter, so it can be changed after initialization
    /// while every other property is fixed.
    /// </summary>
    public long Timestamp { get; set; }

    public RequestType RequestType { get; init; }

    public string Id { get; init; }

    public Guid? OrganizationId { get; init; }

    public Guid FilesystemId { get; init; }

    /// <summary>
    /// The URL shortcut of the project.
    /// </summary>
    public string? Shortcut { get; init; }

    /// <summary>
    /// When serialized through IndexRequestJsonSerializerContext, nullable properties left null are
    /// omitted from the JSON.
    /// </summary>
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
}
