/*
 * Writes search documents to OpenSearch and keeps related documents consistent with them. New
 * documents go in with a plain index call. Updates and conversions use a scripted upsert that
 * applies a document only when its Version is higher than the stored one. After a node update,
 * move or conversion, the Version and the changed fields are copied by update-by-query to related
 * documents in the cloud-scc-* indices, and an issue update is copied to its comments; these bulk
 * writes share a retry loop and a second script with the same newer-version rule. Deletes cascade
 * the same way, removing a node's shortcut children and an issue's comments.
 */
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Config;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Ingestion;

public class Indexer
{
    private readonly IOpenSearchClient                 _Client;
    private readonly IOptionsMonitor<OpensearchConfig> _Options;
    private readonly ILogger<Indexer>                  _Logger;

    /// <summary>
    /// Reads CurrentValue on every access instead of caching it, so a changed UpdateRetries applies
    /// from the next call on.
    /// </summary>
    private OpensearchConfig Config => _Options.CurrentValue;

    public Indexer( IOpenSearchClient client, IOptionsMonitor<OpensearchConfig> options, ILogger<Indexer> logger )
    {
        _Client  = client;
        _Options = options;
        _Logger  = logger;
    }

    /// <summary>
    /// Indexes the document under its Id in its TargetIndex with a plain index request, which has
    /// no version guard, so an existing document with that Id is replaced. Created, Updated and
    /// NoOp results all count as success.
    /// </summary>
    public async Task<bool> Create( OpensearchDocument document, CancellationToken token )
    {
        IndexResponse response = await _Client.IndexAsync( new IndexRequest<OpensearchDocument>( document.TargetIndex, document.Id ) { Document = document }, token );

        if ( !response.IsValid || response.Result != Result.Created )
        {
            // Updated and NoOp are checked without looking at IsValid, so either result returns
            // true; only other results reach the error log and return false.
            if ( response.Result == Result.NoOp )
            {
                _Logger.LogWarning( "Tried to create {id} but it already existed in index {index}", document.Id, document.TargetIndex );

                return true;
            }

            if ( response.Result == Result.Updated )
            {
                _Logger.LogInformation( "Updated document {id} from create call", document.Id );

                return true;
            }

            _Logger.LogError( "Failed to index {id}. Response: {result} Info: {debug}", document.Id, response.Result, response.DebugInformation );

            return false;
        }

        _Logger.LogInformation( "Created {index} {id}", document.TargetIndex, document.Id );

        return true;
    }

    /// <summary>
    /// Applies the document with a scripted upsert. VERSION_GUARD also runs when the document is
    /// missing, where ctx.op is 'create' and the upserted document is kept; otherwise the new
    /// fields are merged only when the incoming Version is higher. For example, a stored Version 5
    /// with an incoming 5 gives NoOp and false, while an incoming 6 overwrites the fields and
    /// returns true.
    /// </summary>
    public async Task<bool> Update( OpensearchDocument document, CancellationToken token )
    {
        UpdateResponse<OpensearchDocument> response =
            await _Client.UpdateAsync<OpensearchDocument, OpensearchDocument>(
                document.Id,
                u => u
                    .Index( document.TargetIndex )
                    .Upsert( document )
                    .ScriptedUpsert( true )
                     // The version guard is necessary when there's multiple updates in a short period - e.g. we might update a shortcut twice for transitive updates
                    .RetryOnConflict( Config.UpdateRetries )
                    .Script( s => s
                        .Source( VERSION_GUARD )
                        .Params( p => p.Add( "doc", document ) ) ),
                token );

        // Transport or script errors end here, before the result is inspected.
        if ( !response.IsValid )
        {
            _Logger.LogError( "Invalid response updating {type} {id}: {response}", document.TargetIndex, document.Id, response.DebugInformation );

            return false;
        }

        // NoOp is how VERSION_GUARD reports a stale or repeated version, so a replayed update
        // returns false and the stored document stays unchanged.
        if ( response.Result == Result.NoOp )
        {
            _Logger.LogError( "Version check failed updating {targetIndex} {id}", document.TargetIndex, document.Id );

            return false;
        }

        if ( response.Result == Result.NotFound )
        {
            _Logger.LogError( "No document found for update: {targetIndex} {id}", document.TargetIndex, document.Id );

            return false;
        }

        _Logger.LogDebug( "Updated {index} document {id}: {info}", document.TargetIndex, document.Id, response.DebugInformation );

        // Only issues that have a code cascade: their Version, ResolvedOn and DeletedOn are copied
        // to the comments that share the IssueCode. If that step fails, the call returns false
        // even though the issue itself was already written.
        if ( document is FeedbackDocument { FeedbackType: FeedbackType.Issue, IssueCode: not null } fd )
        {
            if ( !await SyncIssuesAndComments( fd.IssueCode, fd.ResolvedOn, fd.DeletedOn, fd.Version, token ) )
            {
                _Logger.LogError( "Updated {id} successfully but failed to sync issues", fd.Id );

                return false;
            }
        }

        return true;

    }

    /// <summary>
    /// Script for the update-by-query cascades. Here params is the payload dictionary itself, so
    /// every key, Version included, is copied onto each matched document when the payload Version
    /// is higher. With payload Version 7, a child at 6 takes the new fields and Version 7, while a
    /// child at 7 or above becomes a noop and is counted in Noops, not in Failures.
    /// </summary>
    private const string UPDATE_SCRIPT =
        """
            if (params.Version > ctx._source.Version) {
                ctx._source.putAll((Map)params);
            } else {
                ctx.op = 'noop';
                return;
            }
        """;

    /// <summary>
    /// Script for single-document scripted upserts, where the document arrives nested as
    /// params.doc. The create branch skips the comparison because no stored version exists yet.
    /// Equal versions count as stale, so sending the same version again never rewrites the
    /// document.
    /// </summary>
    private const string VERSION_GUARD =
        """
            if (ctx.op != 'create' && params.doc.Version <= ctx._source.Version) {
                ctx.op = 'noop';
                return;
            } else {
                ctx._source.putAll(params.doc);
            }
        """;

    /// <summary>
    /// Copies an issue's Version, resolution date and deletion date onto every Comment document in
    /// the feedback index whose IssueCode matches. It uses UPDATE_SCRIPT, so comments already at
    /// that version or a newer one are left alone.
    /// </summary>
    private async Task<bool> SyncIssuesAndComments( string issueCode, DateTime? resolvedOn, DateTime? deletedOn, long version, CancellationToken token )
    {
        Dictionary<string, object> payload = new()
                                             {
                                                 { "Version", version },
                                                 { "ResolvedOn", resolvedOn },
                                                 { "DeletedOn", deletedOn }
                                             };

        var response = await UpdateByQueryWithRetries(
                           async () => await _Client.UpdateByQueryAsync<FeedbackDocument>(
                                           u => u
                                                .Index( FeedbackDocument.IndexName )
                                                .Query( q => q
                                                             .Bool( b => b
                                                                         .Must( m => m.Term( d => d.FeedbackType, FeedbackType.Comment ),
                                                                                m => m.Term( d => d.IssueCode, issueCode ) ) ) )
                                                .Script( s => s
                                                             .Source( UPDATE_SCRIPT )
                                                             .Params( payload ) ),
                                           token ),
                           token );

        // A null response comes from the retry loop never running because UpdateRetries was zero
        // or less. Any per-document failure also counts as a failed sync.
        if ( response == null || !response.IsValid || response.Failures.Count != 0 )
        {
            _Logger.LogError( "Failed to update resolved date for {failures} issues and comments associated with {id}: {debug}",
                              response?.Failures?.Count,
                              issueCode,
                              response?.DebugInformation );

            return false;
        }

        // Noops are comments that already held this version or a newer one; they are logged but do
        // not fail the sync.
        if ( response.Noops > 0 )
        {
            _Logger.LogWarning( "Version check failed trying to update resolved date for {noops} issues and comments associated with {id}",
                                response.Noops,
                                issueCode );
        }

        _Logger.LogInformation( "Updated {count} issues and comments associated with {id}", response.Total, issueCode );

        return true;
    }

    /// <summary>
    /// Runs updateOp up to UpdateRetries times, back to back with no delay, and returns the first
    /// valid response. A 409 conflict is logged and retried. Any other failure is also retried
    /// unless the token has been cancelled, in which case the loop throws. With UpdateRetries 3 and
    /// three invalid responses, the third response is returned and callers treat it as a failure;
    /// with UpdateRetries 0 the result is null.
    /// </summary>
    private async Task<UpdateByQueryResponse> UpdateByQueryWithRetries( Func<Task<UpdateByQueryResponse>> updateOp, CancellationToken token )
    {
        UpdateByQueryResponse? response = null;

        int retries = Config.UpdateRetries;

        while ( retries > 0 )
        {
            response = await updateOp();

            // We know it worked
            if ( response.IsValid )
            {
                return response;
            }

            // 409s during an update by query are transitory and indicate we should really just try again
            if ( response.ApiCall.HttpStatusCode == 409 )
            {
                _Logger.LogWarning( "Conflict attempting to call {uri}", response.ApiCall.Uri );
            }
            else
            {
                // If we got a 499, bail
                token.ThrowIfCancellationRequested();
            }

            retries--;
        }

        // Reached only after every attempt was invalid, or when no attempt ran at all, in which
        // case response is still null.
        _Logger.LogError( "Exhausted retries trying to call {uri}", response?.ApiCall?.Uri );

        return response;
    }

    /// <summary>
    /// Rewrites a node's path after a move, then copies the new Version, Path, StringPath,
    /// FilesystemId and OrganizationId to every ShortcutChild whose NodeId is this document's Id.
    /// Returns true only when Update succeeds, the document is a NodeDocument and the cascade
    /// reports no failures. A successful update of any other document type still ends in the error
    /// log and returns false.
    /// </summary>
    public async Task<bool> Move( OpensearchDocument document, CancellationToken token )
    {
        // Checked before any write, so a document without both paths throws and leaves the index
        // untouched.
        if ( document.Path == null || document.StringPath == null )
        {
            throw new ArgumentException( "Document does not have paths set" );
        }

        // Update runs first, so the children are touched only after the parent passes its version
        // check; a parent rejected as stale leaves its children unchanged.
        if ( await Update( document, token ) && document is NodeDocument )
        {
            // The parent's Version goes into the payload so UPDATE_SCRIPT skips children that an
            // earlier cascade already brought to this version or a newer one. Guid.Parse in the
            // query throws FormatException if the Id is not GUID text, and by then the parent has
            // already been updated.
            Dictionary<string, object> payload = new()
                                                 {
                                                     { "Version", document.Version },
                                                     { "Path", document.Path },
                                                     { "StringPath", document.StringPath },
                                                     { "FilesystemId", document.FilesystemId },
                                                     { "OrganizationId", document.OrganizationId }
                                                 };
            // Now get the shortcuts that reference *this* document (since an update to a document could have invalidated the fs/crumbs)
            // And also any children of things we just updated
            var response = await UpdateByQueryWithRetries(
                               async () => await _Client.UpdateByQueryAsync<ShortcutChild>(
                                               u => u
                                                    .Index( "cloud-scc-*" )
                                                    .Query( q => q
                                                                 .Term( d => d.NodeId, Guid.Parse( document.Id ) ) )
                                                    .Script( s => s
                                                                 .Source( UPDATE_SCRIPT )
                                                                 .Params( payload ) ),
                                               token ),
                               token );

            // Noops are not checked here, so children skipped as already current still count as
            // success; only an invalid response or a per-document failure returns false.
            if ( response == null || !response.IsValid || response.Failures.Count != 0 )
            {
                _Logger.LogError( "Updated parent document but failed to update {failures} paths for documents associated with {index} {id}: {debug}",
                                  response?.Failures?.Count,
                                  document.TargetIndex,
                                  document.Id,
                                  response?.DebugInformation );

                return false;
            }

            _Logger.LogInformation( "Updated {count} documents associated with {index} {id}", response.Total, document.TargetIndex, document.Id );

            return true;
        }

        _Logger.LogError( "Failed to move {id} and children", document.Id );

        return false;
    }

    /// <summary>
    /// Follows the same flow as Move but without the path check. After the node passes its version
    /// guard, its Version, Status, Assignee and their modified dates are copied to the
    /// ShortcutChild documents that point at it.
    /// </summary>
    public async Task<bool> UpdateTransitiveFields( OpensearchDocument document, CancellationToken token )
    {
        if ( await Update( document, token ) && document is NodeDocument )
        {
            Dictionary<string, object> payload = new()
                                                 {
                                                     { "Version", document.Version },
                                                     { "Status", document.Status },
                                                     { "StatusModifiedOn", document.StatusModifiedOn },
                                                     { "Assignee", document.Assignee },
                                                     { "AssigneeModifiedOn", document.AssigneeModifiedOn }
                                                 };
            // Now get the shortcuts that reference *this* document (since an update to a document could have invalidated the fs/crumbs)
            // And also any children of things we just updated
            var response = await UpdateByQueryWithRetries(
                               async () => await _Client.UpdateByQueryAsync<ShortcutChild>(
                                               u => u
                                                    .Index( "cloud-scc-*" )
                                                    .Query( q => q
                                                                 .Term( d => d.NodeId, Guid.Parse( document.Id ) ) )
                                                    .Script( s => s
                                                                 .Source( UPDATE_SCRIPT )
                                                                 .Params( payload ) ),
                                               token ),
                               token );

            // As in Move, only an invalid response or a per-document failure fails the call;
            // children skipped by the version check do not.
            if ( response == null || !response.IsValid || response.Failures.Count != 0 )
            {
                _Logger.LogError( "Updated parent document but failed to update {failures} paths for documents associated with {index} {id}: {debug}",
                                  response?.Failures.Count,
                                  document.TargetIndex,
                                  document.Id,
                                  response?.DebugInformation );

                return false;
            }

            _Logger.LogInformation( "Updated {count} documents associated with {index} {id}", response.Total, document.TargetIndex, document.Id );

            return true;
        }

        // Both a failed parent update and a non-node document end here.
        _Logger.LogError( "Failed to move {id} and children", document.Id );

        return false;
    }

    /// <summary>
    /// Applies the converted node with the same version-guarded scripted upsert as Update, but
    /// without the issue sync, then copies its Version and FileType to documents in the cloud-scc-*
    /// indices. The child query matches the document's NodeId property, not a GUID parsed from Id.
    /// </summary>
    public async Task<bool> Convert( NodeDocument document, CancellationToken token )
    {
        UpdateResponse<NodeDocument> response =
            await _Client.UpdateAsync<NodeDocument, NodeDocument>( document.Id,
                                                                   u => u
                                                                       .Index( document.TargetIndex )
                                                                       .Upsert( document )
                                                                       .ScriptedUpsert( true )
                                                                       .RetryOnConflict( Config.UpdateRetries )
                                                                       .Script( s => s
                                                                                    .Source( VERSION_GUARD )
                                                                                    .Params( p => p.Add( "doc", document ) ) ),
                                                                   token );

        if ( !response.IsValid )
        {
            _Logger.LogError( "Invalid response converting parent {type} {id}: {response}", document.TargetIndex, document.Id, response.DebugInformation );

            return false;
        }

        if ( response.Result == Result.NoOp )
        {
            _Logger.LogError( "Version check failed converting parent {targetIndex} {id}", document.TargetIndex, document.Id );

            return false;
        }

        if ( response.Result == Result.NotFound )
        {
            _Logger.LogError( "No document found for parent conversion: {targetIndex} {id}", document.TargetIndex, document.Id );

            return false;
        }

        _Logger.LogInformation( "Converted parent {index} {id}", document.TargetIndex, document.Id );

        // Children take the parent's Version, so repeating a conversion at the same version turns
        // them into noops.
        Dictionary<string, object> childrenPayload = new()
                                                     {
                                                         { "Version", document.Version },
                                                         { "FileType", document.FileType }
                                                     };

        var childrenResponse = await UpdateByQueryWithRetries(
                                   async () => await _Client.UpdateByQueryAsync<OpensearchDocument>( u => u
                                                                                                          .Index( "cloud-scc-*" )
                                                                                                          .Query( q => q
                                                                                                                       .Term( d => d.NodeId, document.NodeId ) )
                                                                                                          .Script( s => s
                                                                                                                       .Source( UPDATE_SCRIPT )
                                                                                                                       .Params( childrenPayload ) ),
                                                                                                     token ),
                                   token );

        // This check does not look at per-document failures; the Updated count below decides
        // success.
        if ( childrenResponse == null || !childrenResponse.IsValid )
        {
            _Logger.LogError( "Invalid response converting {type} {id}: {response}", document.TargetIndex, document.Id, childrenResponse?.DebugInformation );

            return false;
        }

        // Zero updated children counts as failure even though the parent is already converted, so
        // a node with no child documents, or whose children all hold the same or a newer Version,
        // returns false. For example, two children at Version 9 with payload Version 9 both become
        // noops, Updated is 0 and the call fails.
        if ( childrenResponse.Updated == 0 )
        {
            _Logger.LogError( "No documents found for conversion: {targetIndex} {id}", document.TargetIndex, document.Id );

            return false;
        }

        _Logger.LogInformation( "Converted {index} {id}", document.TargetIndex, document.Id );

        return true;
    }

    /// <summary>
    /// Feedback documents take their own path. Any other document is deleted by Id from its
    /// TargetIndex, and a deleted node then has its ShortcutChild documents removed from the
    /// cloud-scc-* indices.
    /// </summary>
    public async Task<bool> Delete( OpensearchDocument document, CancellationToken token )
    {
        if ( document is FeedbackDocument fd )
        {
            return await DeleteCommentAndIssues( fd, token );
        }
        else
        {
            DeleteResponse response =
                await _Client.DeleteAsync<OpensearchDocument>( document.Id,
                                                               d => d
                                                                   .Index( document.TargetIndex ),
                                                               token );

            // NotFound is tested before IsValid, so a document that is already gone only logs a
            // warning and processing continues whatever IsValid reports; a node in that state
            // still has its shortcut data removed.
            if ( response.Result == Result.NotFound )
            {
                _Logger.LogWarning( "No document found for delete: {targetIndex} {id}", document.TargetIndex, document.Id );
            }
            else if ( response.Result == Result.NoOp )
            {
                _Logger.LogError( "Got noop deleting {targetIndex} {id}", document.TargetIndex, document.Id );

                return false;
            }
            else if ( !response.IsValid )
            {
                _Logger.LogError( "Invalid response deleting {type} {id}: {response}", document.TargetIndex, document.Id, response.DebugInformation );

                return false;
            }

            _Logger.LogInformation( "Deleted {index} {id}", document.TargetIndex, document.Id );

            // Shortcut cleanup runs only after the node delete succeeded or found nothing, and its
            // result becomes the result of the whole call.
            if ( document is NodeDocument nd )
            {
                return await DeleteShortcutData( nd, token );
            }
        }

        return true;
    }

    /// <summary>
    /// Removes every ShortcutChild in the cloud-scc-* indices whose NodeId matches the node's Id
    /// parsed as a GUID. This is a single delete-by-query with no retry loop, so one invalid
    /// response or any per-document failure returns false, and Guid.Parse throws FormatException
    /// when the Id is not GUID text.
    /// </summary>
    private async Task<bool> DeleteShortcutData( NodeDocument document, CancellationToken token )
    {
        DeleteByQueryResponse response = await _Client.DeleteByQueryAsync<ShortcutChild>( u => u
                                                                                              .Index( "cloud-scc-*" )
                                                                                              .Query( q => q
                                                                                                           .Term( d => d.NodeId, Guid.Parse( document.Id ) ) ),
                                                                                          token );

        if ( !response.IsValid || response.Failures.Count != 0 )
        {
            _Logger.LogError( "Failed to delete {failures} paths for documents associated with {index} {id}: {debug}",
                              response.Failures.Count,
                              document.TargetIndex,
                              document.Id,
                              response.DebugInformation );

            return false;
        }

        _Logger.LogInformation( "Deleted {count} documents associated with {index} {id}", response.Total, document.TargetIndex, document.Id );

        return true;
    }

    /// <summary>
    /// Deleting an issue removes every document in its TargetIndex whose IssueCode equals the
    /// issue's, in one delete-by-query, so its comments go with it. Deleting any other feedback
    /// type removes just that document by Id from FeedbackDocument.IndexName.
    /// </summary>
    private async Task<bool> DeleteCommentAndIssues( FeedbackDocument document, CancellationToken token )
    {
        if ( document.FeedbackType == FeedbackType.Issue )
        {
            DeleteByQueryResponse response = await _Client.DeleteByQueryAsync<FeedbackDocument>( u => u
                                                                                                     .Index( document.TargetIndex )
                                                                                                     .Query( q => q
                                                                                                                  .Term( d => d.IssueCode, document.IssueCode ) ),
                                                                                                 token );

            // As with the other cascades, any per-document failure fails the call even when the
            // response is valid.
            if ( !response.IsValid || response.Failures.Count != 0 )
            {
                _Logger.LogError( "Failed to delete {failures} paths for documents associated with {index} {id}: {debug}",
                                  response.Failures.Count,
                                  document.TargetIndex,
                                  document.Id,
                                  response.DebugInformation );

                return false;
            }

            _Logger.LogInformation( "Deleted {count} documents associated with {index} {id}", response.Total, document.TargetIndex, document.Id );

            return true;
        }
        else
        {
            DeleteResponse response = await _Client.DeleteAsync<FeedbackDocument>( document.Id,
                                                                                   d => d
                                                                                       .Index( FeedbackDocument.IndexName ),
                                                                                   token );

            // A comment that is already gone counts as deleted, as a node does in Delete.
            if ( !response.IsValid && response.Result != Result.NotFound )
            {
                _Logger.LogError( "Failed to delete {index} {id}: {debug}", document.TargetIndex, document.Id, response.DebugInformation );

                return false;
            }

            _Logger.LogInformation( "Deleted {index} {id}", document.TargetIndex, document.Id );

            return true;
        }
    }
}
