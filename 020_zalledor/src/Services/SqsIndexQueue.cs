/*
 * Sends index requests to an SQS queue in two ways: callers can await Push directly, and the
 * background loop drains a Channel of IndexRequest and pushes each item. Push serializes the
 * request to JSON, logs an oversized body, sends it with the filesystem id as the message group
 * and logs the response status. Any writer to the same Channel instance feeds this loop.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using Amazon.SQS;
using Amazon.SQS.Model;
using Quaratia.Cloud.Search.Shared.Model;
using Quaratia.Cloud.Search.Shared.Queue;
using ValdeRo.Config;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace zalledor.Services;

public class SqsIndexQueue: BackgroundService, IIndexQueue
{
    private const int MAX_MESSAGE_SIZE = 1024 * 1024; // 1MB, SQS limit
    private readonly Channel<IndexRequest> _Channel;
    private readonly IAmazonSQS _SQS;
    private readonly IOptions<OpensearchConfig> _Options;
    private readonly ILogger<SqsIndexQueue> _Logger;
    private OpensearchConfig Config => _Options.Value;

    public SqsIndexQueue(Channel<IndexRequest> channel, IAmazonSQS sqs, IOptions<OpensearchConfig> config, ILogger<SqsIndexQueue> logger)
    {
        _Channel = channel;
        _SQS = sqs;
        _Options = config;
        _Logger = logger;
    }

    public async Task Push(IndexRequest request)
    {
        await Push(request, CancellationToken.None);
    }

    public async Task Push(IndexRequest request, CancellationToken token)
    {
        var bodyString = request.ToJsonString();
        // SQS message limit is 1MB. Log if we exceed it
        var byteSize = Encoding.UTF8.GetByteCount(bodyString);
        if (byteSize > MAX_MESSAGE_SIZE)
        {
            // The message is still sent after this log; the size check only records the overflow.
            _Logger.LogCritical("SQS message exceeds max size! type: {type}, size: {size}, req id: {id}, shortcut: {shortcut}",
                request.GetType(), byteSize, request.Id, request.Shortcut);
        }
        var message = new SendMessageRequest(Config.QueueUrl, bodyString)
        {
            MessageGroupId = request.FilesystemId.ToString()
        };
        var resp = await _SQS.SendMessageAsync(message, token);
        // Only a status other than 200 is logged here; errors the SDK raises as exceptions go to
        // the caller.
        if (resp.HttpStatusCode != HttpStatusCode.OK)
        {
            _Logger.LogError("Failed to send index request to queue: status {respCode}, message {message}", resp.HttpStatusCode, message);
        }
        else
        {
            _Logger.LogInformation("Queued {type}", request.GetType());
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancelling stoppingToken during a wait or read throws out of the loop into the outer
        // catch, which logs it and ends the service.
        try
        {
            // WaitToReadAsync returns false once the channel is completed and drained, which ends
            // the loop normally.
            while (await _Channel.Reader.WaitToReadAsync(stoppingToken))
            {
                var request = await _Channel.Reader.ReadAsync(stoppingToken);
                try
                {
                    // A failed push is logged and the loop moves on to the next request, so one
                    // bad request does not stop the consumer.
                    await Push(request, stoppingToken);
                }
                catch (Exception ex)
                {
                    _Logger.LogError(ex, "Failed to push index request to sqs");
                }
            }
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "Failed to process index request");
        }
    }
}
