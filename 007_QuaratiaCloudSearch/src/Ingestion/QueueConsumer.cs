/*
 * Runs as a hosted background loop that long-polls an SQS queue and passes each batch to
 * Processor. Queue settings are read from the options monitor on every iteration. Received
 * messages are ordered by their SentTimestamp attribute, deserialised, and processed one after
 * another, all sharing one read-only NHibernate session per batch. This class does not delete
 * messages itself; Processor writes each receipt handle and result to the acknowledgement channel.
 */
using Amazon.SQS;
using Amazon.SQS.Model;
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Linq;

namespace Quaratia.Cloud.Search.Ingestion;

public class QueueConsumer : BackgroundService
{
    private readonly IAmazonSQS _SQS;
    private readonly IOptionsMonitor<OpensearchConfig> _Monitor;
    private readonly Processor _Processor;
    private readonly ILogger<QueueConsumer> _Logger;

    /// <summary>
    /// This is read on every access, so changes to the monitored options take effect on the next
    /// poll without a restart.
    /// </summary>
    private OpensearchConfig Config { get => _Monitor.CurrentValue; }

    public QueueConsumer( IAmazonSQS sqs, IOptionsMonitor<OpensearchConfig> configMonitor, Processor processor,
        ILogger<QueueConsumer> logger )
    {
        _SQS = sqs;
        _Monitor = configMonitor;
        _Processor = processor;
        _Logger = logger;
    }

    public override Task StartAsync( CancellationToken cancellationToken )
    {
        _Logger.LogInformation( "QueueConsumer starting" );
        return base.StartAsync( cancellationToken );
    }

    public override Task StopAsync( CancellationToken cancellationToken )
    {
        _Logger.LogInformation( "QueueConsumer stopping" );
        return base.StopAsync( cancellationToken );
    }

    protected override async Task ExecuteAsync( CancellationToken stoppingToken )
    {
        while( !stoppingToken.IsCancellationRequested )
        {
            // The request is rebuilt on each iteration. WaitTimeSeconds enables long polling, and
            // VisibilityTimeout hides received messages from other receivers for that many seconds
            // while this batch is worked.
            var request = new ReceiveMessageRequest( Config.QueueUrl )
            {
                WaitTimeSeconds = Config.PollingSeconds,
                MaxNumberOfMessages = Config.MaxReceiveMessages,
                VisibilityTimeout = Config.ReceiveVisibilityTimeout
            };

            ReceiveMessageResponse response;
            try
            {
                response = await _SQS.ReceiveMessageAsync( request, stoppingToken );
            }
            catch( Exception e )
            {
                // Cancellation during the receive ends the loop. Any other error is logged and the
                // loop goes back to polling.
                if( e is TaskCanceledException )
                {
                    break;
                }

                _Logger.LogError( e, "Failed to receive message from queue" );
                continue;
            }

            _Logger.LogInformation( "Received message response: {count}", response?.Messages?.Count );
            if( response == null || response.Messages == null || response.Messages.Count == 0 )
            {
                continue;
            }

            // SentTimestamp is a string attribute, so the ordering is by string comparison.
            // Messages without it get a null key and sort first, and because OrderBy is stable,
            // ties keep their receive order.
            var messages = ParseMessages( response.Messages.OrderBy( m => m.Attributes?.GetValueOrDefault( "SentTimestamp" ) ) );
            if( messages.Count == 0 )
            {
                continue;
            }

            // One session serves the whole batch. A transaction is opened only when some message
            // is a Create or Move, the two types whose handlers use the session. Both the session
            // and the transaction are disposed when this loop iteration ends.
            var needsRead = messages.Any( m => NeedsRead( m.request ) );
            using var session = Db.CreateReadSession();
            session.DefaultReadOnly = true;
            using var tx = needsRead
                ? session.BeginTransaction()
                : null;

            foreach( var (req, handle) in messages )
            {
                try
                {
                    await _Processor.Process( req, handle, session, stoppingToken );
                }
                catch( Exception e )
                {
                    // Cancellation abandons the rest of the batch. Other errors, such as Processor
                    // rejecting an unknown request type, are logged and the next message is still
                    // processed.
                    if( e is TaskCanceledException )
                    {
                        return;
                    }

                    _Logger.LogError( e, "Error processing queued message" );
                }
            }
        }
    }

    private List<(IndexRequest request, string receiptHandle)> ParseMessages( IEnumerable<Message> messages )
    {
        var list = new List<(IndexRequest request, string receiptHandle)>();
        foreach( var message in messages )
        {
            var handle = message.ReceiptHandle;
            var req = IndexRequest.FromJsonString( message.Body );
            // Bodies that cannot be deserialised are logged and dropped from the batch, so they
            // never reach Processor and get no acknowledgement from this consumer.
            if( req == null )
            {
                _Logger.LogError( "Could not deserialize index request: {req}", message.Body );
                continue;
            }

            list.Add( (req, handle) );
        }

        return list;
    }

    private static bool NeedsRead( IndexRequest request )
        => request.RequestType is RequestType.Create or RequestType.Move;
}
