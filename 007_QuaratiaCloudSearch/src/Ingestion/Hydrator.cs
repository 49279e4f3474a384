/*
 * Builds OpenSearch documents from index requests, choosing a mapping by the request's runtime
 * type. Create mappings and moves read the filesystem node through the NHibernate session to
 * compute an id path and a readable string path. Update-style mappings use only request fields and
 * never touch the database. Moves return one document for the moved node plus one for each
 * descendant, and the descendants' paths are derived from the root's. Page requests have their
 * text fragments capped before mapping, on both create and update.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using Amazon.Runtime.Internal;
using ValdeRo.Model.NH;
using Quaratia.Cloud.Search.Shared.Model;
using Microsoft.Extensions.Logging;
using NHibernate;

namespace Quaratia.Cloud.Search.Ingestion;

public class Hydrator
{
    private readonly ILogger<Hydrator> _Logger;
    
    /// <summary>
    /// Upper bound on page text fragments kept per document; a page with 12,500 fragments is
    /// indexed with only its first 10,000.
    /// </summary>
    private const int MAX_FRAGMENTS = 10_000;

    public Hydrator(ILogger<Hydrator> logger)
    {
        _Logger = logger;
    }
    
    /// <summary>
    /// An unknown request type throws; any branch can return null when its node is not found, and
    /// the node branch also when the node type is missing.
    /// </summary>
    public OpensearchDocument GetDocumentForCreate(IndexRequest request, ISession session)
    {
        // A null request matches no type pattern and falls to the default arm, where
        // request.GetType() throws a NullReferenceException instead of the range exception.
        return request switch
        {
            NodeIndexRequest n => GetDocumentForNodeCreate(n, session),
            PageIndexRequest p => GetDocumentForPageCreate(p, session),
            FeedbackIndexRequest f => GetDocumentForFeedbackCreate(f, session),
            PublishNoteIndexRequest pn => GetDocumentForNoteCreate(pn, session),
            _ => throw new ArgumentOutOfRangeException($"No document mapping for {request.GetType()}"),
        };
    }

    private NodeDocument? GetDocumentForNodeCreate(NodeIndexRequest request, ISession session)
    {
        // Checked before any database lookup, so a request without a node type costs no query.
        if (request.NodeType is null)
        {
            _Logger.LogError("No nodetype provided in create request for {id}", request.Id);
            return null;
        }
        
        // Guid.Parse throws a FormatException for a non-GUID id; only the move path uses TryParse
        // and returns null instead.
        var node = FilesystemNode.GetNodeById(Guid.Parse(request.Id), session);
        
        if (node is null)
        {
            _Logger.LogWarning("Node {id} does not exist, cannot create document", request.Id);
            return null;
        }

        // Path and StringPath come from the node's stored ancestry, not from the request, so they
        // reflect the hierarchy at the moment of hydration.
        var (path, stringPath) = GetNodePath(node, session);
        
        // DeletedOn is taken from the request here, while the page, feedback and note mappings
        // copy it from the parent node.
        var doc = new NodeDocument
        {
            Id = request.Id,
            NodeType = request.NodeType,
            NodeId = Guid.Parse(request.Id),
            FilesystemId = request.FilesystemId,
            OrganizationId = request.OrganizationId,
            Name = request.Name,
            Subtitle = request.Subtitle,
            Path = path,
            StringPath = stringPath,
            Status = request.Status,
            StatusModifiedOn = request.StatusModifiedOn,
            Assignee = request.Assignee,
            AssigneeModifiedOn  = request.AssigneeModifiedOn,
            Shortcut = request.Shortcut,
            ShortcutId = request.ShortcutId,
            FileType = request.FileType,
            CreatedOn = request.CreatedOn,
            CreatedBy = request.CreatedBy,
            CreatedByEmail = request.CreatedByEmail,
            ModifiedOn = request.ModifiedOn,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            DeletedOn = request.DeletedOn,
            Version = request.Timestamp
        };

        return doc;
    }

    private PageDocument? GetDocumentForPageCreate(PageIndexRequest request, ISession session)
    {
        // Pruning runs first, so the size cap applies even when the request later fails the node
        // checks.
        request = PruneFragments(request);
        
        // A missing parent id throws, whereas a parent id that matches no node only logs a warning
        // and returns null.
        if (request.NodeId is null)
        {
            throw new Exception("Cannot create a page without a parent node id");
        }
        
        var node = ValdeRo.Model.NH.FilesystemNode.GetNodeById(request.NodeId.Value, session);
        
        if (node is null)
        {
            _Logger.LogWarning("Node {id} does not exist, cannot create document", request.NodeId);
            return null;
        }
        
        var (path, stringPath) = GetNodePath(node, session);
        
        // The page inherits its deleted state from the parent node, so a page under a deleted node
        // is indexed as deleted whatever the request says.
        var doc = new PageDocument
        {
            Id = request.Id,
            NodeId = request.NodeId,
            PageType = request.PageType,
            FileType = request.FileType,
            Path = path,
            StringPath = stringPath,
            Status = request.Status,
            StatusModifiedOn = request.StatusModifiedOn,
            Assignee = request.Assignee,
            AssigneeModifiedOn  = request.AssigneeModifiedOn,
            FilesystemId = request.FilesystemId,
            OrganizationId = request.OrganizationId,
            Version = request.Timestamp,
            Shortcut = request.Shortcut,
            ShortcutId = request.ShortcutId,
            Name = request.Name,
            CreatedBy = request.CreatedBy,
            CreatedByEmail = request.CreatedByEmail,
            CreatedOn = request.CreatedOn,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            DeletedOn = node.DeletedOn,
            TextFragments = request.TextFragments
        };

        return doc;
    }

    private FeedbackDocument? GetDocumentForFeedbackCreate(FeedbackIndexRequest request, ISession session)
    {
        // The same parent-id rule as pages applies: no id throws, and an unknown id returns null.
        if (request.NodeId is null)
        {
            throw new Exception("Cannot create a page without a parent node id");
        }
        
        var node = ValdeRo.Model.NH.FilesystemNode.GetNodeById(request.NodeId.Value, session);
        
        if (node is null)
        {
            _Logger.LogWarning("Node {id} does not exist, cannot create document", request.NodeId);
            return null;
        }
        
        var (path, stringPath) = GetNodePath(node, session);

        // DeletedOn mirrors the parent node; every other field, including resolution and status,
        // is copied from the request.
        var doc = new FeedbackDocument
        {
            Id = request.Id,
            NodeId = request.NodeId,
            Path = path,
            StringPath = stringPath,
            PageName = request.PageName,
            FilesystemId = request.FilesystemId,
            OrganizationId = request.OrganizationId,
            Version = request.Timestamp,
            Shortcut = request.Shortcut,
            ShortcutId = request.ShortcutId,
            FileType = request.FileType,
            CreatedBy = request.CreatedBy,
            CreatedByEmail = request.CreatedByEmail,
            CreatedOn = request.CreatedOn,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            DeletedOn = node.DeletedOn,
            Text = request.Text,
            IssueCode = request.IssueCode,
            PackageId = request.PackageId,
            ResolvedOn = request.ResolvedOn,
            FeedbackType = request.FeedbackType,
            Color = request.Color,
            Status = request.Status,
            StatusModifiedOn = request.StatusModifiedOn,
            Assignee = request.Assignee,
            AssigneeModifiedOn = request.AssigneeModifiedOn
        };

        return doc;
    }

    private PublishNoteDocument? GetDocumentForNoteCreate(PublishNoteIndexRequest request, ISession session)
    {
        if (request.NodeId is null)
        {
            throw new Exception("Cannot create a page without a parent node id");
        }
        
        var node = ValdeRo.Model.NH.FilesystemNode.GetNodeById(request.NodeId.Value, session);
        
        if (node is null)
        {
            _Logger.LogWarning("Node {id} does not exist, cannot create document", request.NodeId);
            return null;
        }
        
        var (path, stringPath) = GetNodePath(node, session);
        
        // No Modified fields are set on creation; only the Created fields and the note text
        // describe its origin.
        var doc = new PublishNoteDocument
        {
            Id = request.Id,
            NodeId = request.NodeId,
            Path = path,
            StringPath = stringPath,
            FilesystemId = request.FilesystemId,
            OrganizationId = request.OrganizationId,
            Version = request.Timestamp,
            Shortcut = request.Shortcut,
            ShortcutId = request.ShortcutId,
            FileType = request.FileType,
            CreatedBy = request.CreatedBy,
            CreatedByEmail = request.CreatedByEmail,
            CreatedOn = request.CreatedOn,
            DeletedOn = node.DeletedOn,
            Text = request.Text,
            Status = request.Status,
            StatusModifiedOn = request.StatusModifiedOn,
            Assignee = request.Assignee,
            AssigneeModifiedOn = request.AssigneeModifiedOn
        };

        return doc;
    }

    public OpensearchDocument GetDocumentForUpdate(IndexRequest request)
    {
        // Update mappings take no session, so they cannot fail on a missing node; each fills only
        // the fields that mapping covers and leaves the rest at their defaults.
        return request switch
        {
            NodeIndexRequest n => GetDocumentForNodeUpdate(n),
            PageIndexRequest p => GetDocumentForPageUpdate(p),
            FeedbackIndexRequest f => GetDocumentForFeedbackUpdate(f),
            PublishNoteIndexRequest pn => GetDocumentForNoteUpdate(pn),
            _ => throw new ArgumentOutOfRangeException($"No document mapping for {request.GetType()}"),
        };
    }

    /// <summary>
    /// Name and paths are not part of a node update; renames and relocations go through the move
    /// mapping instead.
    /// </summary>
    private NodeDocument? GetDocumentForNodeUpdate(NodeIndexRequest request)
    {
        var doc = new NodeDocument()
        {
            Id = request.Id,
            Subtitle = request.Subtitle,
            Shortcut = request.Shortcut,
            FileType = request.FileType,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            Version = request.Timestamp,
            CreatedOn = request.CreatedOn,
            DeletedOn = request.DeletedOn
        };

        return doc;
    }

    private PageDocument? GetDocumentForPageUpdate(PageIndexRequest request)
    {
        // Fragments are capped here as on creation, so an update cannot grow a page past the
        // limit.
        request = PruneFragments(request);
        
        var doc = new PageDocument()
        {
            Id = request.Id,
            
            Version = request.Timestamp,
            Name = request.Name,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            TextFragments = request.TextFragments
        };

        return doc;
    }

    private FeedbackDocument? GetDocumentForFeedbackUpdate(FeedbackIndexRequest request)
    {
        // PageName and PackageId are set to null explicitly, while other unmapped properties just
        // keep their defaults.
        var doc = new FeedbackDocument()
        {
            Id = request.Id,
            Version = request.Timestamp,
            Text = request.Text,
            IssueCode = request.IssueCode,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            ResolvedOn = request.ResolvedOn,
            FeedbackType = request.FeedbackType,
            Color = request.Color,
            PageName = null,
            PackageId = null
        };

        return doc;
    }

    private PublishNoteDocument? GetDocumentForNoteUpdate(PublishNoteIndexRequest request)
    {
        var doc = new PublishNoteDocument()
        {
            Id = request.Id,
            Version = request.Timestamp,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            Text = request.Text
        };

        return doc;
    }

    /// <summary>
    /// Null is returned when the id is not a GUID, the node type is missing, the node is not found,
    /// or the organization document cannot be built. Otherwise the first document is always the
    /// moved root.
    /// </summary>
    public IEnumerable<NodeDocument>? GetDocumentsForMove(NodeIndexRequest request, ISession session)
    {
        // A non-GUID id logs and returns null here, unlike the create path, which throws.
        if (!Guid.TryParse(request.Id, out var nodeId))
        {
            _Logger.LogError("Could not parse FilesystemNode Id from {id}", request.Id);
            return null;
        }

        if (request.NodeType is null)
        {
            _Logger.LogError("Move requests must indicate a node type, id {id}", request.Id);
            return null;
        }
        
        var rootNode = FilesystemNode.GetNodeById(nodeId, session);

        if (rootNode is null)
        {
            _Logger.LogWarning("Node {id} does not exist, cannot move document", request.Id);
            return null;
        }

        // An organization move yields exactly one document for the organization's root node; no
        // descendant documents are built in this branch.
        if (request.NodeType == Shared.Model.NodeType.Organization)
        {
            // Unique handling for organization documents
            var doc = GetDocumentForOrganizationRename(request, rootNode, session);
        
            if (doc is null)
            {
                return null;
            }

            return [doc];
        }
        
        // Only the root's path is computed with a full ancestor query; each descendant's path is
        // built from it, which avoids one query per descendant.
        var rootNodeDocument = GetDocumentForNodeMove(rootNode, request.Timestamp, session);

        // Don't defer enumeration, we want to snapshot this view of the hierarchy
        var docs = new List<NodeDocument> { rootNodeDocument };
        // The hierarchy is built once from the root, and every descendant document below is
        // computed from this single structure.
        var hierarchy = FilesystemNodeHierarchy.Build(rootNode, session: session);
        
        // Skip the root node, which we have already accounted for
        foreach (var node in hierarchy.AllNodes.Except([rootNode]))
        {
            // The root is removed with Except before the loop because its document is already
            // first in the list; the remaining documents follow the order of hierarchy.AllNodes.
            docs.Add(GetDocumentForNodeMove(node, hierarchy, rootNodeDocument.StringPath, rootNodeDocument.Path, request.Timestamp));
        }

        return docs;
    }

    private NodeDocument? GetDocumentForNodeMove(FilesystemNode node, FilesystemNodeHierarchy hierarchy, string rootStringPath, IList<Guid> rootPath, long version)
    {
        // Both the relative string path and the ancestry ids exclude the hierarchy root, because
        // the root's own path already ends with it.
        var nodePath = hierarchy.GetPath(node, excludeRoot: true);
        var ancestryPath = hierarchy.GetAncestry(node, excludeRoot: true).Select(n => n.Id).ToArray();
        
        // With a root string path of /Docs/Specs and a relative node path of Drafts/Plan, the
        // result is /Docs/Specs/Drafts/Plan.
        var stringPathConstructed = $"{rootStringPath}/{nodePath}";
        // The id path is the root's full id path followed by the ancestry ids, in the order
        // GetAncestry returns them.
        var pathConstructed = rootPath.Concat(ancestryPath).ToArray();
        var rootNode = hierarchy.GetRoot();

        // Filesystem and organization ids are read from the hierarchy root, so every descendant
        // gets the same values as the moved root.
        return GetDocumentForNodeMove(node, version, pathConstructed, stringPathConstructed, rootNode.Filesystem.Id, rootNode.Filesystem.SubInstanceId);
    }

    private NodeDocument? GetDocumentForNodeMove(FilesystemNode rootNode, long version, ISession session)
    {
        var (path, stringPath) = GetNodePath(rootNode, session);
        
        return GetDocumentForNodeMove(rootNode, version, path, stringPath, rootNode.Filesystem.Id, rootNode.Filesystem.SubInstanceId);
    }

    /// <summary>
    /// Looks the node up by id and hands the result straight to the node overload, with no null
    /// check of its own.
    /// </summary>
    private (Guid[] Path, string StringPath) GetNodePath(Guid nodeId, ISession session)
    {
        var node = FilesystemNode.GetNodeById(nodeId, session);

        return GetNodePath(node, session);
    }

    private (Guid[] Path, string StringPath) GetNodePath(FilesystemNode node, ISession session)
    {
        // The node itself is appended after its ancestors, so the final entry of both paths is the
        // node.
        var ancestors = FilesystemNode.GetAncestors(node, session).Append(node);
        
        // Blank or whitespace names are left out of the string path but still contribute their ids
        // to the id path. For ancestors named "" and Specs above a node named Plan in filesystem
        // Docs, the string is /Docs/Specs/Plan and the id path holds three ids.
        var pathPart = string.Join("/", ancestors.Where(n => n.Name.Trim() != "").Select(n => n.Name));
        // If every name is blank, the parts are Docs and an empty string, giving /Docs/ with a
        // trailing slash.
        var stringPath = $"/{string.Join("/", [node.Filesystem.DisplayName, pathPart])}";

        return( ancestors.Select(n => n.Id).ToArray(), stringPath);
    }

    private NodeDocument? GetDocumentForNodeMove(FilesystemNode node, long version, Guid[] path, string stringPath, Guid filesystemId, Guid organizationId)
    {
        // A move document carries only identity, name, version, paths and owning ids, so status,
        // assignee and audit fields are not part of it.
        var doc = new NodeDocument
        {
            Name = node.Name,
            Id = node.Id.ToString(),
            Version = version,
            Path = path,
            StringPath = stringPath,
            FilesystemId = filesystemId,
            OrganizationId = organizationId
        };

        return doc;
    }

    private NodeDocument? GetDocumentForOrganizationRename(NodeIndexRequest request, FilesystemNode rootNode, ISession session)
    {
        // The subinstance equal to SubInstance.AXSHARE_SUBINSTANCE_ID is refused before any
        // lookup, and no document is produced.
        if (rootNode.Filesystem.SubInstanceId == SubInstance.AXSHARE_SUBINSTANCE_ID)
        {
            _Logger.LogError("Attempting to get Organization Filesystem for AxShare default subinstance, node id {id}", rootNode.Id);
            return null;
        }
        
        // includeDeleted is true, so a deleted organization is still found and its name is still
        // indexed.
        var organization = SubInstance.GetSubInstanceByGuid(rootNode.Filesystem.SubInstanceId, session, includeDeleted: true);
        
        if (organization is null)
        {
            _Logger.LogError("Could not find non-deleted subinstance for Organization Filesystem node id {id}", rootNode.Id);
            return null;
        }

        // An organization root's path holds only its own id, and its string path holds only the
        // organization display name, with no filesystem name or ancestors.
        var path = new[] { rootNode.Id };
        var stringPath = $"/{organization.DisplayName}";
        
        var doc = new NodeDocument
        {
            Name = organization.DisplayName,
            Id = rootNode.Id.ToString(),
            Version = request.Timestamp,
            Path = path,
            StringPath = stringPath,
            FilesystemId = rootNode.Filesystem.Id,
            OrganizationId = organization.Id
        };

        return doc;
    }

    public NodeDocument? GetDocumentForTransitiveUpdate(NodeIndexRequest request)
    {
        // Only status and assignee fields and the version are set, for changes that flow down to a
        // node without altering its other data.
        var doc = new NodeDocument()
        {
            Id = request.Id,
            Status = request.Status,
            StatusModifiedOn = request.StatusModifiedOn,
            Assignee = request.Assignee,
            AssigneeModifiedOn  = request.AssigneeModifiedOn,
            Version = request.Timestamp,
        };

        return doc;
    }
    
    public NodeDocument? GetDocumentForConvert(NodeIndexRequest request)
    {
        // Guid.Parse throws for a non-GUID id, so a bad id fails the conversion before any
        // document exists.
        var doc = new NodeDocument()
        {
            Id = request.Id,
            Name = request.Name,
            NodeId = Guid.Parse(request.Id),
            FileType = request.FileType,
            ModifiedBy = request.ModifiedBy,
            ModifiedByEmail = request.ModifiedByEmail,
            ModifiedOn = request.ModifiedOn,
            Version = request.Timestamp,
        };

        return doc;
    }

    // Because we want to preserve last modified behavior
    public OpensearchDocument GetDocumentForMarkDeleted(IndexRequest request)
    {
        // Because the update mapping is reused, only node requests carry DeletedOn here; the page,
        // feedback and note update mappings do not set it.
        return GetDocumentForUpdate(request);
    }
    
    // Because we want to preserve last modified behavior
    public OpensearchDocument GetDocumentForDeletion(IndexRequest request)
    {
        return GetDocumentForUpdate(request);
    }

    private PageIndexRequest PruneFragments(PageIndexRequest request)
    {
        // A null fragment array gives a null length, the comparison is false, and the request is
        // returned unchanged; exactly 10,000 fragments also pass untouched.
        if (request.TextFragments?.Length > MAX_FRAGMENTS)
        {
            _Logger.LogInformation("{type} document {id} has {size} text fragments, resizing", request.PageType, request.Id, request.TextFragments.Length);

            // The with expression yields a new request holding the first MAX_FRAGMENTS entries, so
            // the object the caller passed in keeps its full array.
            return request with { TextFragments = request.TextFragments.Take(MAX_FRAGMENTS).ToArray() };
        }

        return request;
    }
}
