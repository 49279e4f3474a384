using System.Text.Json.Serialization;

namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Generic request to index a <see cref="Node"/> or <see cref="Page"/> based on the <see cref="RequestType"/>.
/// </summary>
public class IndexRequest(string text, Guid? nodeId, string? id, Guid organizationId, Guid filesystemId, Guid? shortcutId, ShortcutType? fileType, DateTime? createdOn, Guid? createdBy, string? createdByEmail, DateTime? modifiedOn, Guid? modifiedBy, string? modifiedByEmail, Guid? status, DateTime? statusModifiedOn, Guid? assignee, DateTime? assigneeModifiedOn, DateTime? deletedOn)
{
    /// <summary>
    /// The <see cref="Guid"/> of the <see cref="Node"/> to be indexed. Should only be non-null if the <see cref="RequestType"/> is <see cref="RequestType.AddOrUpdateNode"/>.
    /// </summary>
    public Guid? NodeId { get; init; } = nodeId;

    /// <summary>
    /// The text from the <see cref="Node"/> being indexed.
    /// </summary>
    public string Text { get; init; } = text;

    /// <summary>
    /// The ID to pass to Opensearch.
    /// </summary>
    public string? Id { get; init; } = id;

    /// <summary>
    /// The ID of the organization the index is for.
    /// </summary>
    public Guid? OrganizationId { get; init; } = organizationId;

    /// <summary>
    /// The filesystem ID of the project.
    /// </summary>
    public Guid FilesystemId { get; init; } = filesystemId;

    /// <summary>
    /// The ID of the publishing configuration.
    /// </summary>
    public Guid? ShortcutId { get; init; } = shortcutId;

    /// <summary>
    /// The type of file that was published.
    /// </summary>
    public ShortcutType? FileType { get; init; } = fileType;

    /// <summary>
    /// Null dates are left out of the JSON, since the serializer context ignores nulls when
    /// writing.
    /// </summary>
    public DateTime? CreatedOn { get; init; } = createdOn;

    /// <summary>
    /// Feedback requests always pass null here, so only the email identifies their creator.
    /// </summary>
    public Guid? CreatedBy { get; init; } = createdBy;

    public string? CreatedByEmail { get; init; } = createdByEmail;

    /// <summary>
    /// Feedback requests never carry modification data, so this and the next two fields are null
    /// for them.
    /// </summary>
    public DateTime? ModifiedOn { get; init; } = modifiedOn;

    public Guid? ModifiedBy { get; init; } = modifiedBy;

    public string? ModifiedByEmail { get; init; } = modifiedByEmail;

    /// <summary>
    /// Status and assignee each travel with their own change time, so the two can change separately
    /// from the modification fields.
    /// </summary>
    public Guid? Status { get; init; } = status;

    public DateTime? StatusModifiedOn { get; init; } = statusModifiedOn;

    public Guid? Assignee { get; init; } = assignee;

    public DateTime? AssigneeModifiedOn { get; init; } = assigneeModifiedOn;

    /// <summary>
    /// Node and page requests may set this; feedback requests always pass null.
    /// </summary>
    public DateTime? DeletedOn { get; init; } = deletedOn;
}

/// <summary>
/// Request to index a <see cref="Node"/>.
/// </summary>
public class NodeIndexRequest(string text, Guid nodeId, Guid organizationId, Guid filesystemId, Guid? shortcutId, ShortcutType? fileType, DateTime? createdOn, Guid? createdBy, string? createdByEmail, DateTime? modifiedOn, Guid? modifiedBy, string? modifiedByEmail, Guid? status, DateTime? statusModifiedOn, Guid? assignee, DateTime? assigneeModifiedOn, DateTime? deletedOn) : IndexRequest(text, nodeId, nodeId.ToString(), organizationId, filesystemId, shortcutId, fileType, createdOn, createdBy, createdByEmail, modifiedOn, modifiedBy, modifiedByEmail, status, statusModifiedOn, assignee, assigneeModifiedOn, deletedOn);
