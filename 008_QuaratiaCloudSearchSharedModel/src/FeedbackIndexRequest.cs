namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Request to index a feedback document.
/// </summary>
public class FeedbackIndexRequest(string id, string text, Guid organizationId, Guid filesystemId, Guid shortcutShortcutDetailId, Guid? status, DateTime? statusModifiedOn, Guid? assignee, DateTime? assigneeModifiedOn, DateTime? createdOn, string? createdByEmail) : IndexRequest(text, null, id, organizationId, filesystemId, shortcutShortcutDetailId, null, createdOn, null, createdByEmail, null, null, null, status, statusModifiedOn, assignee, assigneeModifiedOn, null);
