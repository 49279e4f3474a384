using ValdeRo.Model.NH;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace zalledor.Services.Interfaces
{
    /// <summary>
    /// Keeps the search index in step with filesystem nodes, issues, comments, publish notes and
    /// artboards.
    /// </summary>
    public interface IIndexService
    {
        // Add nodes from normal filesystems
        Task IndexNewNode(FilesystemNode node, User user, CancellationToken token = default);
        // Add nodes from organization filesystems
        Task IndexNewOrganizationFilesystem(SubInstance organization, FilesystemNode node, User user, CancellationToken token = default);
        // Updates nodes where transitive properties are unchanged (updates logo, file name, check out status, etc.)
        Task IndexModifiedNode(FilesystemNode node, User user, CancellationToken token = default);
        /// <summary>
        /// Batch variants take the same semantics as their single-node forms over a sequence.
        /// </summary>
        Task BatchIndexModifiedNodes(IEnumerable<FilesystemNode> nodes, User user, CancellationToken token = default);
        // Updates nodes where the parent folder list has been changed
        Task IndexMovedNode(FilesystemNode node, CancellationToken token = default);
        // Updates organization filesystems when organization name changes
        Task IndexRenamedOrganizationFilesystem(SubInstance organization, FilesystemNode node, CancellationToken token = default);
        /// <summary>
        /// Use when only the parent folder list changed; transitive properties stay as indexed.
        /// </summary>
        Task BatchIndexMovedNodes(IEnumerable<FilesystemNode> nodes, CancellationToken token = default);
        // Updates nodes where transitive properties have changed. This means all parent folders and child nodes
        Task IndexNodeTransitiveUpdate(FilesystemNode node, CancellationToken token = default);
        /// <summary>
        /// Heavier than a plain modify, since parents and children are reindexed too.
        /// </summary>
        Task BatchIndexNodeTransitiveUpdate(IEnumerable<FilesystemNode> nodes, CancellationToken token = default);
        // Sets node deleted status to true. We do not want to delete the record from the index in case it is restored automatically "which no one has ever asked for ever"
        Task MarkNodeDeleted(FilesystemNode node, CancellationToken token = default);
        /// <summary>
        /// Use this over DeleteNode when the node may come back, as the record stays in the index.
        /// </summary>
        Task BatchMarkNodesDeleted(IEnumerable<FilesystemNode> nodes, CancellationToken token = default);
        // Removes node from index
        Task DeleteNode(FilesystemNode node, CancellationToken token = default);
        /// <summary>
        /// Removes records entirely, unlike MarkNodeDeleted.
        /// </summary>
        Task BatchDeleteNodes(IEnumerable<FilesystemNode> nodes, CancellationToken token = default);

        // Diso Conversion Only. Not for general use
        Task IndexDiskoConversion(FilesystemNode node, User user, CancellationToken token = default);

        // Used for host/index Diso Updates. we don't want to modify the HW project on the host, so we strip out the web resource properties on the index and only add what we need to search.
        Task IndexDiskoPageUpdate(Quaratia.Cloud.Search.Shared.Model.DiskoUpdateIndexRequest proxy, User user, FilesystemNode node, CancellationToken token = default);

        /// <summary>
        /// New issues and comments take the page name separately because it is stored alongside
        /// them in the index.
        /// </summary>
        Task IndexNewIssue(Issue issue, string pageName, User user, FilesystemNode node, CancellationToken token = default);
        Task IndexModifiedIssue(Issue issue, User user, FilesystemNode node, CancellationToken token = default);
        /// <summary>
        /// Issues can be soft-deleted like nodes; comments only have a hard delete.
        /// </summary>
        Task MarkIssueDeleted(Issue issue, FilesystemNode node, CancellationToken token = default);
        Task DeleteIssue(Issue issue, FilesystemNode node, CancellationToken token = default);
        Task IndexNewComment(IssueComment comment, string pageName, User user, FilesystemNode node, CancellationToken token = default);
        Task IndexModifiedComment(IssueComment comment, User user, FilesystemNode node, CancellationToken token = default);
        Task DeleteComment(IssueComment comment, FilesystemNode node, CancellationToken token = default);

        Task IndexNewPublishNote(PublishNote note, User user, FilesystemNode node, CancellationToken token = default);

        // Expo artboards
        Task IndexNewArtboard(FilesystemNode node, ValdeRo.Model.NH.Expo.ExpoArtboard artboard, User user, CancellationToken token = default);
        /// <summary>
        /// Artboards are addressed by id within their node, so the node must be supplied.
        /// </summary>
        Task DeleteArtboard(FilesystemNode node, System.Guid artboardId, CancellationToken token = default);
        Task BatchDeleteArtboard(FilesystemNode node, IEnumerable<System.Guid> artboardIds, CancellationToken token = default);


    }

}
