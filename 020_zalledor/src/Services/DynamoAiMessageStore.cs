/*
 * Writes AI chat messages to a DynamoDB table whose name comes from configuration, one at a time
 * or as a batch. Both paths map an AiMessageEntry field by field into DynamoAiMessageEntry and
 * build a fresh context per call. Reads are not offered here.
 */
using Amazon.DynamoDBv2.DataModel;
using ValdeRo.Config;
using ValdeRo.Model.NH;

namespace zalledor.Services;

/// <summary>
/// Keyed by chat id plus message id, so a chat's messages share a partition and saving the same
/// pair again replaces the earlier item.
/// </summary>
[DynamoDBTable("AiMessageEntry")]
public class DynamoAiMessageEntry
{
    [DynamoDBHashKey]
    public Guid ChatId { get; set; }

    [DynamoDBRangeKey]
    public Guid MessageId { get; set; }

    [DynamoDBProperty(typeof(TimestampConverter))]
    public DateTime Timestamp { get; set; }
    
    [DynamoDBProperty]
    public required string Content { get; set; }

    /// <summary>
    /// The role enum is stored as its numeric value, so renumbering the enum would change the
    /// meaning of rows already saved.
    /// </summary>
    [DynamoDBProperty]
    public int? Role { get; set; }

    /// <summary>
    /// Token counts are nullable and stay unset when the source entry has none.
    /// </summary>
    [DynamoDBProperty]
    public long? InputTokenCount { get; set; }

    [DynamoDBProperty]
    public long? OutputTokenCount { get; set; }

    [DynamoDBProperty]
    public long? CachedTokenCount { get; set; }
}

public class DynamoAiMessageStore : IAiMessageStore
{
    public Task LogMessage(AiMessageEntry message)
    {
        // Maps one message and saves it as a single put into the configured table.
        DynamoAiMessageEntry newMessage = new DynamoAiMessageEntry()
        {
            ChatId = message.ChatId,
            MessageId = message.MessageId,
            Timestamp = message.Timestamp,
            Content = message.Content,
            Role = (int)message.Role,
            InputTokenCount = message.InputTokenCount,
            OutputTokenCount = message.OutputTokenCount,
            CachedTokenCount = message.CachedTokenCount,
        };

        var dynamoClient = AwsHelpers.DynamoDbClient();
        var context = new DynamoDBContextBuilder().WithDynamoDBClient(() => dynamoClient).Build();
        var putConfig = new SaveConfig()
        {
            OverrideTableName = AxConfig.Current.AiMessageEntryDynamoTable
        };

        return context.SaveAsync(newMessage, putConfig);
    }

    /// <summary>
    /// Queues a put for every message, then sends them together in ExecuteAsync. Messages that
    /// repeat a chat and message id overwrite one another.
    /// </summary>
    public async Task LogMessages(List<AiMessageEntry> messages)
    {
        var dynamoClient = AwsHelpers.DynamoDbClient();
        var context = new DynamoDBContextBuilder().WithDynamoDBClient(() => dynamoClient).Build();

        var config = new BatchWriteConfig()
        {
            OverrideTableName = AxConfig.Current.AiMessageEntryDynamoTable
        };

        // The table override in the batch config redirects every queued put away from the
        // attribute's table name.
        var writer = context.CreateBatchWrite<DynamoAiMessageEntry>(config);

        foreach (var message in messages)
        {
            DynamoAiMessageEntry newMessage = new DynamoAiMessageEntry()
            {
                ChatId = message.ChatId,
                MessageId = message.MessageId,
                Timestamp = message.Timestamp,
                Content = message.Content,
                Role = (int)message.Role,
                InputTokenCount = message.InputTokenCount,
                OutputTokenCount = message.OutputTokenCount,
                CachedTokenCount = message.CachedTokenCount,
            };

            writer.AddPutItem(newMessage);
        }

        await writer.ExecuteAsync();
    }
}
