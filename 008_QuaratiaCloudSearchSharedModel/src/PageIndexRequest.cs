namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Request to index a <see cref="Page"/>.
/// </summary>
public class PageIndexRequest(string text, string pageId, Guid organizationId, Guid filesystemId, Guid? shortcutId, ShortcutType? fileType, DateTime? createdOn, Guid? createdBy, string? createdByEmail, DateTime? modifiedOn, Guid? modifiedBy, string? modifiedByEmail, Guid? status, DateTime? statusModifiedOn, Guid? assignee, DateTime? assigneeModifiedOn, DateTime? deletedOn) : IndexRequest(text, null, pageId, organizationId, filesystemId, shortcutId, fileType, createdOn, createdBy, createdByEmail, modifiedOn, modifiedBy, modifiedByEmail, status, statusModifiedOn, assignee, assigneeModifiedOn, deletedOn);
