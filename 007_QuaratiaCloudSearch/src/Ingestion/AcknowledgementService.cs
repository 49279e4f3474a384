/*
 * Deletes SQS messages once their documents are reported as processed, reading completion reports
 * from an in-process channel that other code writes to. A report marked unsuccessful is only
 * logged, so its message stays in the queue. The queue URL comes from the current options on each
 * delete, so reloaded configuration applies to the next message. Delete errors, whether thrown or
 * returned as a non-OK status, are logged and the loop moves on.
 */
using Amazon.SQS;
using Amazon.SQS.Model;
using Quaratia.Cloud.Search.Shared;
using Quaratia.Cloud.Search.Shared.Model;
using ValdeRo.Config;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using OpenSearch.Client;

namespace Quaratia.Cloud.Search.Ingestion;

public class AcknowledgementService : BackgroundService
{
    readonly IAmazonSQS _SQS;
    readonly IOptionsMonitor<OpensearchConfig> _Monitor;
    readonly System.Threading.Channels.Channel<AcknowledgementRequest> _CompletionChannel;
    readonly ILogger<AcknowledgementService> _Logger;

    private OpensearchConfig Config => _Monitor.CurrentValue;

    public AcknowledgementService(IAmazonSQS sqs, IOptionsMonitor<OpensearchConfig> monitor, System.Threading.Channels.Channel<AcknowledgementRequest> completionChannel, ILogger<AcknowledgementService> logger)
    {
        _SQS = sqs;
        _Monitor = monitor;
        _CompletionChannel = completionChannel;
        _Logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The loop ends normally when the writer completes the channel; cancelling stoppingToken
        // makes WaitToReadAsync throw instead.
        while (await _CompletionChannel.Reader.WaitToReadAsync(stoppingToken))
        {
            var info = await _CompletionChannel.Reader.ReadAsync(stoppingToken);
            if(!info.Success)
            {
                _Logger.LogError("Processing {id} failed, skipping queue message deletion", info.DocumentId);
                continue;
            }
            var receiptHandle = info.ReceiptHandle;
            var deleteMsg = new DeleteMessageRequest
            (
                Config.QueueUrl,
                receiptHandle
            );
            try
            {
                var response = await _SQS.DeleteMessageAsync(deleteMsg, stoppingToken);
                // A non-OK status arrives without an exception, so the handle is logged to let the
                // message be traced.
                if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
                {
                    _Logger.LogError("Failed to delete processed queue message! Document: {id} Status: {status} Handle: {handle}", info.DocumentId, response.HttpStatusCode, receiptHandle);
                }
            }
            catch (AmazonSQSException e)
            {
                _Logger.LogError(e, "Failed to delete processed queue message!");
            }
        }
    }
}
