/*
 * Turns filesystem, issue, comment, publish-note, page and artboard changes into search index
 * requests and queues them on a shared channel instead of indexing them directly. Public methods
 * each build a NodeIndexRequest, FeedbackIndexRequest, PublishNoteIndexRequest or
 * PageIndexRequest, fill only the fields their RequestType uses, and await the channel writer.
 * Batch variants do the same for each item, in enumeration order. Creating a node whose shortcut
 * type is online also queues home page requests through IndexNewDiskoPages, which reuses the
 * public doc and canvas page methods. Nothing is read back, so a returned task means the requests
 * were queued, not that they were applied.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Search.Shared;
using Quaratia.Cloud.Search.Shared.Model;
using Quaratia.Cloud.Shared.Utils;
using zalledor.Services.Interfaces;
using System.Collections.Generic;
using System.Threading.Channels;
using ValdeRo.Constants;

namespace zalledor.Services;

public class CloudIndexService : IIndexService
{

    /// <summary>
    /// The only output of this class. Methods write to it but never read from it or complete it, so
    /// how and when requests reach the index depends on whoever holds the reader.
    /// </summary>
    private readonly Channel<IndexRequest> _RequestChannel;
    private readonly ILogger<CloudIndexService> _Logger;

    public CloudIndexService(Channel<IndexRequest> requestChannel, ILogger<CloudIndexService> logger)
    {
        _RequestChannel = requestChannel;
        _Logger = logger;
    }

    /// <summary>
    /// Queues a full Create record for a node. If the shortcut type is online, it then queues home
    /// page records, always after the node record.
    /// </summary>
    public async Task IndexNewNode(FilesystemNode node, User user, CancellationToken token = default)
    {
        // Name and NodeType follow the same rule in every node request here. A root node takes the
        // filesystem's display name and NodeType.Filesystem, whatever IsFile says. Otherwise the
        // node's own name is used with File or Folder. With no TargetShortcut, the shortcut fields
        // are null and Assignee falls back to Guid.Empty.
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Create,
            Id = node.Id.ToString(),
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            Name = node.IsRoot ? node.Filesystem.DisplayName : node.Name,
            Subtitle = node.TargetShortcut?.Description,
            FileType = node.TargetShortcut?.Type.ToShortcutType(),
            NodeType = node.IsRoot ? NodeType.Filesystem : node.IsFile ? NodeType.File : NodeType.Folder,
            Shortcut = node.TargetShortcut?.Shortcut,
            ShortcutId = node.TargetShortcut?.Id,
            CreatedOn = node.CreatedOn,
            CreatedBy = user.Id,
            CreatedByEmail = user.DisplayEmail,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn
        };
        // WriteAsync waits only if the channel is bounded and full. It throws if the token is
        // cancelled or the channel has been completed, and in either case the page requests below
        // are not queued.
        await _RequestChannel.Writer.WriteAsync(request, token);

        // The null test comes first because IndexNewDiskoPages dereferences TargetShortcut without
        // checking it.
        if (node.TargetShortcut is not null && node.TargetShortcut.Type.Online())
            await IndexNewDiskoPages(node, user, token);
    }

    /// <summary>
    /// A Modify record carries no Name or NodeType, so it cannot be used for renames. ModifiedOn is
    /// the UTC clock when the record is built, not a timestamp stored on the node.
    /// </summary>
    public async Task IndexModifiedNode(FilesystemNode node, User user, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Modify,
            Id = node.Id.ToString(),
            Subtitle = node.TargetShortcut?.Description,
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            FileType = node.TargetShortcut?.Type.ToShortcutType(),
            ModifiedOn = DateTime.UtcNow,
            ModifiedBy = user.Id,
            ModifiedByEmail = user.DisplayEmail
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Moves are sent as Rename records that resend the node's name, type and filesystem, with no
    /// user or time fields.
    /// </summary>
    public async Task IndexMovedNode(FilesystemNode node, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Rename,
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            Id = node.Id.ToString(),
            Name = node.IsRoot ? node.Filesystem.DisplayName : node.Name,
            FileType = node.TargetShortcut?.Type.ToShortcutType(),
            NodeType = node.IsRoot ? NodeType.Filesystem : node.IsFile ? NodeType.File : NodeType.Folder
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// This differs from IndexNewNode in three ways: OrganizationId comes from the organization
    /// argument rather than node.Filesystem.SubInstanceId, Name is the organization's display name,
    /// and NodeType is always Organization, even for a root node.
    /// </summary>
    public async Task IndexNewOrganizationFilesystem(SubInstance organization, FilesystemNode node, User user, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Create,
            Id = node.Id.ToString(),
            OrganizationId = organization.Id,
            FilesystemId = node.Filesystem.Id,
            Name = organization.DisplayName,
            FileType = node.TargetShortcut?.Type.ToShortcutType(),
            NodeType = NodeType.Organization,
            Shortcut = node.TargetShortcut?.Shortcut,
            ShortcutId = node.TargetShortcut?.Id,
            CreatedOn = node.CreatedOn,
            CreatedBy = user.Id,
            CreatedByEmail = user.DisplayEmail,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn
        };
        await _RequestChannel.Writer.WriteAsync(request, token);

        // This uses the same online check and home page follow-up as IndexNewNode.
        if (node.TargetShortcut is not null && node.TargetShortcut.Type.Online())
            await IndexNewDiskoPages(node, user, token);
    }

    /// <summary>
    /// Carries the organization's current display name as the new Name, with NodeType fixed to
    /// Organization.
    /// </summary>
    public async Task IndexRenamedOrganizationFilesystem(SubInstance organization, FilesystemNode node, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Rename,
            FilesystemId = node.Filesystem.Id,
            OrganizationId = organization.Id,
            Id = node.Id.ToString(),
            Name = organization.DisplayName,
            FileType = node.TargetShortcut?.Type.ToShortcutType(),
            NodeType = NodeType.Organization
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Builds the same record as IndexModifiedNode for each node, all attributed to one user.
    /// ModifiedOn is read separately per node, so the times in one batch can differ slightly.
    /// </summary>
    public async Task BatchIndexModifiedNodes(IEnumerable<FilesystemNode> nodes, User user, CancellationToken token = default)
    {
        // The sequence is enumerated once, with one awaited write per node. An empty sequence
        // queues nothing. If a write throws, the records already written stay queued and the rest
        // are skipped.
        foreach (var node in nodes)
        {
            var request = new NodeIndexRequest
            {
                RequestType = RequestType.Modify,
                Id = node.Id.ToString(),
                FileType = node.TargetShortcut?.Type.ToShortcutType(),
                Subtitle = node.TargetShortcut?.Description,
                OrganizationId = node.Filesystem.SubInstanceId,
                FilesystemId = node.Filesystem.Id,
                ModifiedOn = DateTime.UtcNow,
                ModifiedBy = user.Id,
                ModifiedByEmail = user.DisplayEmail
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }

    /// <summary>
    /// Each record matches what IndexMovedNode sends for a single node, including the root and file
    /// rule for Name and NodeType.
    /// </summary>
    public async Task BatchIndexMovedNodes(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        foreach (var node in nodes)
        {
            var request = new NodeIndexRequest
            {
                RequestType = RequestType.Rename,
                Id = node.Id.ToString(),
                Name = node.IsRoot ? node.Filesystem.DisplayName : node.Name,
                FileType = node.TargetShortcut?.Type.ToShortcutType(),
                NodeType = node.IsRoot ? NodeType.Filesystem : node.IsFile ? NodeType.File : NodeType.Folder,
                FilesystemId = node.Filesystem.Id,
                OrganizationId = node.Filesystem.SubInstanceId
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }

    /// <summary>
    /// A TransitiveUpdate record carries only the shortcut's status and assignee values with their
    /// modification times, plus identifiers.
    /// </summary>
    public async Task IndexNodeTransitiveUpdate(FilesystemNode node, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.TransitiveUpdate,
            Id = node.Id.ToString(),
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Behaves like IndexNodeTransitiveUpdate for each node, in order. An empty sequence queues
    /// nothing.
    /// </summary>
    public async Task BatchIndexNodeTransitiveUpdate(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        foreach (var node in nodes)
        {
            var request = new NodeIndexRequest
            {
                RequestType = RequestType.TransitiveUpdate,
                Id = node.Id.ToString(),
                OrganizationId = node.Filesystem.SubInstanceId,
                FilesystemId = node.Filesystem.Id,
                Status = node.TargetShortcut?.Status,
                StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
                Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
                AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }

    /// <summary>
    /// MarkDeleted keeps the record in the index with the node's DeletedOn time. Delete, below,
    /// sends identifiers only.
    /// </summary>
    public async Task MarkNodeDeleted(FilesystemNode node, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.MarkDeleted,
            Id = node.Id.ToString(),
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            DeletedOn = node.DeletedOn
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Sends only identifiers, so nothing else about the node needs to be loaded.
    /// </summary>
    public async Task DeleteNode(FilesystemNode node, CancellationToken token = default)
    {
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Delete,
            Id = node.Id.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Applies MarkNodeDeleted's record to each node, one awaited write at a time.
    /// </summary>
    public async Task BatchMarkNodesDeleted(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        foreach (var node in nodes)
        {
            var request = new NodeIndexRequest
            {
                RequestType = RequestType.MarkDeleted,
                Id = node.Id.ToString(),
                FilesystemId = node.Filesystem.Id,
                OrganizationId = node.Filesystem.SubInstanceId,
                DeletedOn = node.DeletedOn
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }

    /// <summary>
    /// Applies DeleteNode's record to each node, one awaited write at a time.
    /// </summary>
    public async Task BatchDeleteNodes(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        foreach (var node in nodes)
        {
            var request = new NodeIndexRequest
            {
                RequestType = RequestType.Delete,
                Id = node.Id.ToString(),
                FilesystemId = node.Filesystem.Id,
                OrganizationId = node.Filesystem.SubInstanceId
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }

    /// <summary>
    /// The record's Id is the issue id, and NodeId links it to the file. TargetShortcut and
    /// issue.PackageInfo are dereferenced directly, so both must be present.
    /// </summary>
    public async Task IndexNewIssue(ValdeRo.Model.NH.Issue issue, string pageName, User user, FilesystemNode node, CancellationToken token = default)
    {
        // Creator fields prefer what the issue stores and use the user argument only when those
        // are null. For example, an issue with UserId set but Creator null gets its stored id and
        // the user's display email.
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.Create,
            Id = issue.Id.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            FileType = node.TargetShortcut.Type.ToShortcutType(),
            NodeId = node.Id,
            Shortcut = node.TargetShortcut.Shortcut,
            ShortcutId = node.TargetShortcut.Id,
            PageName = pageName,
            Text = issue.Description,
            IssueCode = issue.IssueCode,
            PackageId = issue.PackageInfo.PackageId,
            CreatedOn = issue.CreatedOn,
            CreatedBy = issue.UserId ?? user?.Id,
            CreatedByEmail = issue.Creator ?? user?.DisplayEmail,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn,
            Color = issue.Color,
            FeedbackType = FeedbackType.Issue
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Unlike node modifications, ModifiedOn comes from the issue rather than the clock. A null
    /// user leaves both modifier fields null.
    /// </summary>
    public async Task IndexModifiedIssue(ValdeRo.Model.NH.Issue issue, User user, FilesystemNode node, CancellationToken token = default)
    {
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.Modify,
            Id = issue.Id.ToString(),
            FileType = node.TargetShortcut.Type.ToShortcutType(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            Text = issue.Description,
            IssueCode = issue.IssueCode,
            ModifiedOn = issue.ModifiedOn,
            ModifiedBy = user?.Id,
            ModifiedByEmail = user?.DisplayEmail,
            ResolvedOn = issue.ResolvedOn,
            Color = issue.Color,
            FeedbackType = FeedbackType.Issue
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Identifies the issue by id and IssueCode and sends no deletion time.
    /// </summary>
    public async Task MarkIssueDeleted(ValdeRo.Model.NH.Issue issue, FilesystemNode node, CancellationToken token = default)
    {
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.MarkDeleted,
            Id = issue.Id.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            IssueCode = issue.IssueCode,
            FeedbackType = FeedbackType.Issue
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// This is the same record as MarkIssueDeleted with RequestType.Delete.
    /// </summary>
    public async Task DeleteIssue(ValdeRo.Model.NH.Issue issue, FilesystemNode node, CancellationToken token = default)
    {
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.Delete,
            Id = issue.Id.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            IssueCode = issue.IssueCode,
            FeedbackType = FeedbackType.Issue
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// IssueCode, PackageId and Color come from the comment's parent issue, so comment.Issue and
    /// its PackageInfo must be loaded. Creator fields come only from the user argument, unlike
    /// IndexNewIssue.
    /// </summary>
    public async Task IndexNewComment(IssueComment comment, string pageName, User user, FilesystemNode node, CancellationToken token = default)
    {
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.Create,
            Id = comment.Id.ToString(),
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            FileType = node.TargetShortcut.Type.ToShortcutType(),
            NodeId = node.Id,
            Shortcut = node.TargetShortcut.Shortcut,
            ShortcutId = node.TargetShortcut.Id,
            PageName = pageName,
            Text = comment.CommentText,
            IssueCode = comment.Issue.IssueCode,
            PackageId = comment.Issue.PackageInfo.PackageId,
            CreatedOn = comment.CreatedOn,
            CreatedBy = user?.Id,
            CreatedByEmail = user?.DisplayEmail,
            FeedbackType = FeedbackType.Comment,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn,
            Color = comment.Issue.Color
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// ModifiedOn comes from the comment. With no user, ModifiedByEmail is sent as an empty string,
    /// while ModifiedBy stays null.
    /// </summary>
    public async Task IndexModifiedComment(IssueComment comment, User user, FilesystemNode node, CancellationToken token = default)
    {
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.Modify,
            Id = comment.Id.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            FileType = node.TargetShortcut.Type.ToShortcutType(),
            Text = comment.CommentText,
            IssueCode = comment.Issue.IssueCode,
            ModifiedOn = comment.ModifiedOn,
            ModifiedBy = user?.Id,
            ModifiedByEmail = user?.DisplayEmail ?? "",
            ResolvedOn = comment.Issue.ResolvedOn,
            FeedbackType = FeedbackType.Comment,
            Color = comment.Issue.Color
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Sends identifiers, the parent issue's code and the Comment feedback type, with no node or
    /// shortcut fields.
    /// </summary>
    public async Task DeleteComment(IssueComment comment, FilesystemNode node, CancellationToken token = default)
    {
        var request = new FeedbackIndexRequest
        {
            RequestType = RequestType.Delete,
            Id = comment.Id.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            IssueCode = comment.Issue.IssueCode,
            FeedbackType = FeedbackType.Comment
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// A note with a null Description is skipped silently and no request is queued.
    /// </summary>
    public async Task IndexNewPublishNote(PublishNote note, User user, FilesystemNode node, CancellationToken token = default)
    {
        if (note.Description is not null)
        {
            // CreatedBy comes from the note while CreatedByEmail comes from the user argument.
            // Text is the description passed through GetCleanTextFromRichString.
            var request = new PublishNoteIndexRequest
            {
                RequestType = RequestType.Create,
                Id = note.Id.ToString(),
                NodeId = node.Id,
                FilesystemId = node.Filesystem.Id,
                OrganizationId = node.Filesystem.SubInstanceId,
                Shortcut = node.TargetShortcut.Shortcut,
                FileType = node.TargetShortcut.Type.ToShortcutType(),
                ShortcutId = node.TargetShortcut.Id,
                CreatedOn = note.CreatedOn,
                CreatedBy = note.UserId,
                CreatedByEmail = user.DisplayEmail,
                Text = note.Description.GetCleanTextFromRichString(),
                Status = node.TargetShortcut?.Status,
                StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
                Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
                AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }

    /// <summary>
    /// Its callers test TargetShortcut for null before calling, because every branch here
    /// dereferences it.
    /// </summary>
    private async Task IndexNewDiskoPages(FilesystemNode node, User user, CancellationToken token = default)
    {
        // A Design (space) gets both a doc and a canvas home page, a Document only the doc page, and a
        // Whiteboard (canvas) only the canvas page. The two checks are separate ifs, not else-if, so a
        // space passes both.
        if (node.TargetShortcut.Type == FileType.Design || node.TargetShortcut.Type == FileType.Document)
        {
            // The home page uses AxConstants.DISKO_HOME_ID as its package id and has no text
            // fragments, so it is indexed with an empty fragment array. A Design queues this doc
            // request before the canvas one.
            await IndexNewDocPage(node, user, AxConstants.DISKO_HOME_ID, null, token);
        }

        if (node.TargetShortcut.Type == FileType.Design || node.TargetShortcut.Type == FileType.Whiteboard)
        {
            await IndexNewCanvasPage(node, user, AxConstants.DISKO_HOME_ID, null, token);
        }
    }

    /// <summary>
    /// Sent as a Convert request, which the indexer applies to the file type and modifier fields
    /// only, and always typed as a file node. Here the modifier id comes from the shortcut while the
    /// email comes from the user argument.
    /// </summary>
    public async Task IndexDiskoConversion(FilesystemNode node, User user, CancellationToken token = default)
    {
        // NodeType is fixed to File. ModifiedOn is the node's stored time rather than the clock,
        // and ModifiedByEmail uses user.Email, not DisplayEmail.
        var request = new NodeIndexRequest
        {
            RequestType = RequestType.Convert,
            NodeType = NodeType.File,
            Id = node.Id.ToString(),
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            FileType = node.TargetShortcut?.Type.ToShortcutType(),
            ModifiedOn = node.ModifiedOn,
            ModifiedBy = node.TargetShortcut?.ModifiedBy,
            ModifiedByEmail = user.Email
        };
        await _RequestChannel.Writer.WriteAsync(request, token);

        // After a conversion only a canvas home page is queued, never a doc page. A converted
        // Document therefore produces just the Convert record.
        if (node.TargetShortcut.Type == FileType.Design || node.TargetShortcut.Type == FileType.Whiteboard)
        {
            await IndexNewCanvasPage(node, user, AxConstants.DISKO_HOME_ID, null, token);
        }
    }

    /// <summary>
    /// Creates one canvas page record. Its Id comes from IndexUtils.GetCanvasId with the shortcut
    /// and the package id, so home pages pass AxConstants.DISKO_HOME_ID. TargetShortcut must be
    /// present.
    /// </summary>
    public async Task IndexNewCanvasPage(FilesystemNode node, User user, Guid packageId, IEnumerable<TextFragment> textFragments, CancellationToken token = default)
    {
        // CreatedOn is the clock at queue time. CreatedByEmail uses user.Email, unlike the node
        // and feedback records, which use DisplayEmail.
        var request = new PageIndexRequest
        {
            RequestType = RequestType.Create,
            Id = IndexUtils.GetCanvasId(node.TargetShortcut.Shortcut, packageId),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            NodeId = node.Id,
            PageType = PageType.Canvas,
            Shortcut = node.TargetShortcut.Shortcut,
            ShortcutId = node.TargetShortcut.Id,
            FileType = node.TargetShortcut.Type.ToShortcutType(),
            CreatedBy = user.Id,
            CreatedByEmail = user.Email,
            CreatedOn = DateTime.UtcNow,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn,
            TextFragments = (textFragments ?? []).ToArray()
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// This mirrors IndexNewCanvasPage, but uses PageType.Doc and takes its Id from
    /// IndexUtils.GetDocId.
    /// </summary>
    public async Task IndexNewDocPage(FilesystemNode node, User user, Guid packageId, IEnumerable<TextFragment> textFragments, CancellationToken token = default)
    {
        // The shortcut is read once and used both to derive the Id and as the Shortcut field.
        var shortcut = node.TargetShortcut.Shortcut;
        var request = new PageIndexRequest
        {
            RequestType = RequestType.Create,
            PageType = PageType.Doc,
            Id = IndexUtils.GetDocId(shortcut, packageId),
            OrganizationId = node.Filesystem.SubInstanceId,
            FilesystemId = node.Filesystem.Id,
            NodeId = node.Id,
            Shortcut = shortcut,
            ShortcutId = node.TargetShortcut.Id,
            FileType = node.TargetShortcut.Type.ToShortcutType(),
            CreatedBy = user.Id,
            CreatedByEmail = user.Email,
            CreatedOn = DateTime.UtcNow,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn,
            TextFragments = (textFragments ?? []).ToArray()
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Builds a Modify page record from the proxy's page type, id, shortcut and fragments, adding
    /// only the filesystem and organization from the node. No NodeId, FileType or status fields are
    /// sent.
    /// </summary>
    public async Task IndexDiskoPageUpdate(DiskoUpdateIndexRequest proxy, User user, FilesystemNode node, CancellationToken token = default)
    {
        var request = new PageIndexRequest
        {
            PageType = proxy.PageType,
            Id = proxy.Id,
            Shortcut = proxy.Shortcut,
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            ModifiedOn = DateTime.UtcNow,
            ModifiedBy = user?.Id,
            ModifiedByEmail = user?.DisplayEmail,
            RequestType = RequestType.Modify,
            TextFragments = proxy.TextFragments
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Artboards are indexed as pages of type Artboard, with the artboard's id and name. FileType
    /// is always ShortcutType.Expo, whatever the shortcut's own type, and CreatedOn comes from the
    /// artboard.
    /// </summary>
    public async Task IndexNewArtboard(FilesystemNode node, ValdeRo.Model.NH.Expo.ExpoArtboard artboard, User user, CancellationToken token = default)
    {
        var request = new PageIndexRequest
        {
            RequestType = RequestType.Create,
            Name = artboard.Name,
            PageType = PageType.Artboard,
            Shortcut = node.TargetShortcut.Shortcut,
            ShortcutId = node.TargetShortcut.Id,
            Id = artboard.Id.ToString(),
            FileType = ShortcutType.Expo,
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            NodeId = node.Id,
            CreatedBy = user.Id,
            CreatedByEmail = user.DisplayEmail,
            CreatedOn = artboard.CreatedOn,
            Status = node.TargetShortcut?.Status,
            StatusModifiedOn = node.TargetShortcut?.StatusModifiedOn,
            Assignee = node.TargetShortcut?.Assignee?.Id ?? Guid.Empty,
            AssigneeModifiedOn = node.TargetShortcut?.AssigneeModifiedOn
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Sends a Delete page record with the artboard id and the owning node's identifiers, but no
    /// PageType.
    /// </summary>
    public async Task DeleteArtboard(FilesystemNode node, Guid artboardId, CancellationToken token = default)
    {
        var request = new PageIndexRequest
        {
            RequestType = RequestType.Delete,
            Id = artboardId.ToString(),
            FilesystemId = node.Filesystem.Id,
            OrganizationId = node.Filesystem.SubInstanceId,
            NodeId = node.Id
        };
        await _RequestChannel.Writer.WriteAsync(request, token);
    }

    /// <summary>
    /// Queues one Delete record per id, all tied to the same node. An empty id sequence queues
    /// nothing.
    /// </summary>
    public async Task BatchDeleteArtboard(FilesystemNode node, IEnumerable<Guid> artboardIds, CancellationToken token = default)
    {
        foreach (var id in artboardIds)
        {
            var request = new PageIndexRequest
            {
                RequestType = RequestType.Delete,
                Id = id.ToString(),
                FilesystemId = node.Filesystem.Id,
                OrganizationId = node.Filesystem.SubInstanceId,
                NodeId = node.Id
            };
            await _RequestChannel.Writer.WriteAsync(request, token);
        }
    }
}

/// <summary>
/// Holds the single FileType-to-ShortcutType conversion used by the request builders above. As an
/// enum cast it passes any underlying number through unchecked, even one with no named ShortcutType
/// member.
/// </summary>
internal static class FileTypeExtensions
{
    /// <summary>
    /// The search model numbers its shortcut kinds as FileType does.
    /// </summary>
    internal static ShortcutType ToShortcutType(this FileType type) => (ShortcutType)type;
}
