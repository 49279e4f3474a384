/*
 * Routes each queued index request to a handler chosen by its request type; every handler asks the
 * hydrator for a document and passes it to the matching indexer operation. The boolean outcome is
 * then written to the completion channel together with the message's receipt handle, so whatever
 * reads that channel decides what happens to the queue message. Handlers catch their own
 * exceptions and return false, so failures still produce an acknowledgement. Only the Create and
 * Move handlers use the NHibernate session supplied by the caller.
 */
using Quaratia.Cloud.Search.Shared;
using Quaratia.Cloud.Search.Shared.Model;
using Microsoft.Extensions.Logging;
using NHibernate;
using System.Diagnostics;
using System.Threading.Channels;

namespace Quaratia.Cloud.Search.Ingestion;

/// <summary>
/// The completion channel is shared with the acknowledgement reader, and each call to Process that
/// finishes normally adds exactly one entry to it.
/// </summary>
public class Processor( Indexer indexer, Hydrator hydrator,
        Channel<AcknowledgementRequest> completionChannel, ILogger<Processor> logger
    )
{
    private readonly Indexer _Indexer = indexer;
    private readonly Hydrator _Hydrator = hydrator;
    private readonly Channel<AcknowledgementRequest> _CompletionChannel = completionChannel;
    private readonly ILogger<Processor> _Logger = logger;

    /// <summary>
    /// Process times and logs the request, dispatches it on RequestType, then acknowledges it.
    /// Because each handler turns its own exceptions into false, only two things skip the
    /// acknowledgement: an unrecognised request type, or a channel write that fails or is
    /// cancelled. Either of these escapes to the caller.
    /// </summary>
    public async Task Process( IndexRequest request, string receiptHandle, ISession session, CancellationToken token )
    {
        var sw = new Stopwatch();
        sw.Start();

        _Logger.LogInformation( "Processing {index} {type} request for document {id}; receipt handle {handle}",
            request.GetType(), request.RequestType, request.Id, receiptHandle );

        // For example, a Delete request goes to ProcessDelete without the session. Create and Move
        // are the only cases that take the session, which matches QueueConsumer's NeedsRead check.
        bool result = request.RequestType switch
        {
            RequestType.Create => await ProcessCreate( request, session, token ),
            RequestType.Update => await ProcessUpdate( request, token ),
            RequestType.Move => await ProcessMove( request, session, token ),
            RequestType.TransitiveUpdate => await ProcessTransitiveUpdate( request, token ),
            RequestType.Convert => await ProcessConvert( request, token ),
            RequestType.MarkDeleted => await ProcessMarkDeleted( request, token ),
            RequestType.Delete => await ProcessDelete( request, token ),
            _ => throw new IndexOutOfRangeException( $"Cannot process request type {request.RequestType}" )
        };

        sw.Stop();
        _Logger.LogInformation( "Processed {index} {type} request for document {id} in {time} ms",
            request.GetType(), request.RequestType, request.Id, sw.ElapsedMilliseconds );

        // The receipt handle travels with the result so the reader can tie the outcome back to its
        // queue message. WriteAsync waits if a bounded channel is full and throws if the token is
        // cancelled.
        await _CompletionChannel.Writer.WriteAsync( new AcknowledgementRequest( receiptHandle, request.Id, result ), token );
    }

    private async Task<bool> ProcessCreate( IndexRequest request, ISession session, CancellationToken token )
    {
        try
        {
            // A null document means the hydrator could not build one, and this is reported as
            // false rather than as an exception.
            var document = _Hydrator.GetDocumentForCreate( request, session );
            if( document == null )
            {
                // if we can't create, we don't need to do anything
                return false;
            }

            return await _Indexer.Create( document, token );
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process create for {id}", request.Id );
            return false;
        }
    }

    private async Task<bool> ProcessUpdate( IndexRequest request, CancellationToken token )
    {
        try
        {
            // The as-casts yield null for non-page requests or documents, so the logged fragment
            // count is null instead of throwing.
            _Logger.LogDebug( "Getting document {id} with {frags} fragments", request.Id,
                (request as PageIndexRequest)?.TextFragments?.Length );
            var document = _Hydrator.GetDocumentForUpdate( request );
            _Logger.LogDebug( "Indexing document {id} with {frags} fragments", request.Id,
                (document as PageDocument)?.TextFragments?.Length );
            return await _Indexer.Update( document, token );
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process update for {id}", request.Id );
            return false;
        }
    }

    private async Task<bool> ProcessMove( IndexRequest request, ISession session, CancellationToken token )
    {
        try
        {
            // Move, TransitiveUpdate and Convert all require a NodeIndexRequest. The exception
            // thrown here is caught below, logged, and returned as false.
            if( request is not NodeIndexRequest nodeRequest )
            {
                throw new InvalidOperationException( $"Cannot move a document independently of its associated node" );
            }

            var documents = _Hydrator.GetDocumentsForMove( nodeRequest, session );
            if( documents == null )
            {
                // if we can't get the node doc, we don't need to do anything
                return false;
            }

            var failures = new List<string>();
            // Every document is attempted even after an earlier one fails, so one bad move does
            // not stop the rest. For example, three documents with one failure log a count of 1
            // and return false.
            foreach( var doc in documents )
            {
                if( !await _Indexer.Move( doc, token ) )
                {
                    failures.Add( doc.Id );
                }
            }

            if( failures.Count > 0 )
            {
                _Logger.LogError( "Failed to move {count} documents: {docs}", failures.Count, string.Join( ",", failures ) );
                return false;
            }

            return true;
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process move for {id}", request.Id );
            return false;
        }
    }

    private async Task<bool> ProcessTransitiveUpdate( IndexRequest request, CancellationToken token )
    {
        try
        {
            // we expect the hydrator to populate this document with all node references and affected fields;
            // the indexer simply updates those fields or ignores the request if no nodes are included
            if( request is not NodeIndexRequest nodeRequest )
            {
                throw new InvalidOperationException( $"Cannot update transitive properties of a document independently of its associated node" );
            }

            var document = _Hydrator.GetDocumentForTransitiveUpdate( nodeRequest );
            return await _Indexer.UpdateTransitiveFields( document, token );
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process status update for {id}", request.Id );
            return false;
        }
    }

    private async Task<bool> ProcessConvert( IndexRequest request, CancellationToken token )
    {
        try
        {
            if( request is not NodeIndexRequest nodeRequest )
            {
                throw new InvalidOperationException( $"Cannot convert a document independently of its associated node" );
            }

            var document = _Hydrator.GetDocumentForConvert( nodeRequest );
            return await _Indexer.Convert( document, token );
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process convert for {id}", request.Id );
            return false;
        }
    }

    private async Task<bool> ProcessMarkDeleted( IndexRequest request, CancellationToken token )
    {
        try
        {
            var document = _Hydrator.GetDocumentForMarkDeleted( request );
            // Mark-deleted is carried out as an ordinary indexer update of the document the
            // hydrator prepares for it.
            return await _Indexer.Update( document, token );
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process create for {id}", request.Id );
            return false;
        }
    }

    private async Task<bool> ProcessDelete( IndexRequest request, CancellationToken token )
    {
        try
        {
            var document = _Hydrator.GetDocumentForDeletion( request );
            return await _Indexer.Delete( document, token );
        }
        catch( Exception e )
        {
            _Logger.LogError( e, "Could not process create for {id}", request.Id );
            return false;
        }
    }
}
