/*
 * Meets the IIndexService contract for nodes, issues, comments, publish notes and artboards, but
 * every method only returns Task.CompletedTask and nothing else. Callers can await any indexing
 * call and no search index is read or written. No state is held and no call order matters, since
 * no method reads its arguments. Each call finishes synchronously, so code awaiting it continues
 * at once on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Expo;
using Quaratia.Cloud.Search.Shared.Model;
using zalledor.Services.Interfaces;

namespace zalledor.Services;

/// <summary>
/// Holds no fields, so one instance can be shared by any number of callers at once.
/// </summary>
public class OnPremIndexService : IIndexService
{
    /// <summary>
    /// The token is never checked, so a token that is already cancelled still yields a successfully
    /// completed task rather than a cancelled one.
    /// </summary>
    public Task IndexNewOrganizationFilesystem(SubInstance organization, FilesystemNode node, User user, CancellationToken token = default)
    {
        // Task.CompletedTask is one shared task that has already finished, so a call allocates
        // nothing.
        return Task.CompletedTask;
    }

    public Task IndexRenamedOrganizationFilesystem(SubInstance organization, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The sequence is never enumerated, so a lazy query passed in is never run. An empty sequence
    /// or one with duplicates gives the same result, and a null sequence raises no exception here.
    /// </summary>
    public Task BatchDeleteNodes(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task BatchIndexModifiedNodes(IEnumerable<FilesystemNode> nodes, User user, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task BatchIndexMovedNodes(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexNodeTransitiveUpdate(FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task BatchIndexNodeTransitiveUpdate(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task BatchMarkNodesDeleted(IEnumerable<FilesystemNode> nodes, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task DeleteComment(IssueComment comment, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task DeleteIssue(Issue issue, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task DeleteNode(FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexDiskoConversion(FilesystemNode node, User user, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Neither the request nor the node is read, so a null proxy or node raises no exception here.
    /// </summary>
    public Task IndexDiskoPageUpdate(DiskoUpdateIndexRequest proxy, User user, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexModifiedComment(IssueComment comment, User user, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexModifiedIssue(Issue issue, User user, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexModifiedNode(FilesystemNode node, User user, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexMovedNode(FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// pageName is ignored, so a null or empty name gives the same completed task as any other
    /// name.
    /// </summary>
    public Task IndexNewComment(IssueComment comment, string pageName, User user, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexNewIssue(Issue issue, string pageName, User user, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexNewNode(FilesystemNode node, User user, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexNewPublishNote(PublishNote note, User user, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task MarkIssueDeleted(Issue issue, FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task MarkNodeDeleted(FilesystemNode node, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task IndexNewArtboard(FilesystemNode node, ExpoArtboard artboard, User user, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    public Task DeleteArtboard(FilesystemNode node, Guid artboardId, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The ids are never enumerated, so passing no ids or repeated ids makes no difference to the
    /// result.
    /// </summary>
    public Task BatchDeleteArtboard(FilesystemNode node, IEnumerable<Guid> artboardIds, CancellationToken token = default)
    {
        return Task.CompletedTask;
    }
}
