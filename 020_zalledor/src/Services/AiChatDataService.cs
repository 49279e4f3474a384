using zalledor.Utils;
using ValdeRo.Model.NH;
using zalledor.AI;
using Microsoft.Extensions.Logging;
using NHibernate;

namespace zalledor.Services;

/// <summary>
/// Service for managing AI chat data persistence and logging operations
/// </summary>
public class AiChatDataService
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IAiMessageStore _AiMessageStore;
    private readonly ILogger<AiChatDataService> _Logger;

    public AiChatDataService(DbSessionManager dbSessionManager, IAiMessageStore aiMessageStore, ILogger<AiChatDataService> logger)
    {
        _DbSessionManager = dbSessionManager;
        _AiMessageStore = aiMessageStore;
        _Logger = logger;
    }

    /// <summary>
    /// Creates and saves an AI ledger entry for tracking costs
    /// </summary>
    /// <param name="user">The user to track costs for</param>
    /// <param name="amount">The cost amount in USD</param>
    public void SaveAiLedgerEntry(User user, decimal amount)
    {
        try
        {
            var ledgerEntry = new AiLedgerEntry
            {
                UserId = user.Id,
                CreatedOn = DateTime.UtcNow,
                Amount = amount,
            };

            // Saved on the shared current session; the entry is committed only when that session's
            // transaction is.
            _DbSessionManager.Current().Save(ledgerEntry);
            _Logger.LogDebug("Saved AI ledger entry for user {UserId} with amount {Amount}", user.Id, amount);
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "Failed to save AI ledger entry for user {UserId}", user.Id);
            // Rethrown because losing a cost record must not go unnoticed, unlike the transcript
            // and mapping writes below.
            throw;
        }
    }

    /// <summary>
    /// Saves a user-to-AI-chat mapping record for tracking user chat sessions
    /// </summary>
    /// <param name="user">The user</param>
    /// <param name="chatId">The chat ID</param>
    public void SaveUserToAiChatMapping(User user, Guid chatId)
    {
        var nhSession = _DbSessionManager.Current();
        try
        {
            // if the map already exists, update the last user prompt timestamp
            var existingMapping = UserToAiChat.GetUserToAiChatByChatId(chatId, nhSession);
            // The lookup is by chat id alone, so an existing mapping is updated even when it
            // belongs to a different user. Two requests running at the same time can both see null
            // and both insert.
            if (existingMapping is null)
            {
                var userToAiChat = new UserToAiChat
                {
                    UserId = user.Id,
                    ChatId = chatId,
                };
                nhSession.Save(userToAiChat);
                _Logger.LogDebug("Created new user-to-AI chat mapping for user {UserId} and chat {ChatId}", user.Id, chatId);
            }
            else
            {
                // The change is persisted when the session flushes; no explicit save is needed for
                // a loaded entity.
                existingMapping.LastUserPromptOn = DateTime.UtcNow;
                _Logger.LogDebug("Updated user-to-AI chat mapping for user {UserId} and chat {ChatId}", user.Id, chatId);
            }
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "Failed to save user-to-AI chat mapping for user {UserId} and chat {ChatId}", user.Id, chatId);
        }
    }

    /// <summary>
    /// Saves individual chat message to DynamoDB for transcript tracking
    /// </summary>
    /// <param name="chatId">The chat ID</param>
    /// <param name="message">The AI message</param>
    /// <param name="usageDetails">Usage details from AI provider (optional)</param>
    public async Task SaveChatMessageAsync(Guid chatId, AiMessage message, Microsoft.Extensions.AI.UsageDetails usageDetails)
    {
        try
        {
            _Logger.LogDebug("Saving chat transcript for chat {chatId} and message {messageId} to DynamoDB", chatId, message.Id);

            var transcript = new AiMessageEntry
            {
                ChatId = chatId,
                MessageId = message.Id,
                Timestamp = DateTime.UtcNow,
                Content = message.Content,
                Role = (int)message.Role
            };

            // Populate token usage if available
            if (usageDetails != null)
            {
                transcript.InputTokenCount = usageDetails.InputTokenCount;
                transcript.OutputTokenCount = usageDetails.OutputTokenCount;
            }

            // Store transcript data to DynamoDB
            await _AiMessageStore.LogMessage(transcript);
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "Failed to save chat transcript for chat {chatId} and message {messageId}", chatId, message.Id);
        }
    }

    /// <summary>
    /// Comprehensive method to save both user-to-chat mapping and transcript in a single call
    /// </summary>
    /// <param name="user">The user</param>
    /// <param name="chatId">The chat ID</param>
    /// <param name="message">The message (user prompt or assistant response)</param>
    /// <param name="usageDetails">Usage details from AI provider (optional)</param>
    public async Task SaveChatInteractionAsync(User user, Guid chatId, AiMessage message, Microsoft.Extensions.AI.UsageDetails? usageDetails = null)
    {
        try
        {
            // Save or update the user-to-chat mapping
            SaveUserToAiChatMapping(user, chatId);

            // Save the chat transcript
            await SaveChatMessageAsync(chatId, message, usageDetails!);

            _Logger.LogDebug("Saved chat interaction for user {UserId}, chat {ChatId}, message {MessageId}", user.Id, chatId, message.Id);
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "Failed to save chat interaction for user {UserId}, chat {ChatId}, message {MessageId}", user.Id, chatId, message.Id);
        }
    }

    public async Task BulkLogChatMessagesAsync(Guid chatId, List<AiMessage> messages)
    {
        try
        {
            _Logger.LogDebug("Bulk logging chat messages for chat {chatId}", chatId);

            var chatMessages = new List<AiMessageEntry>();

            // Each entry gets the current time when it is built, so messages in one batch have
            // near-identical timestamps, and their order in the list is not recorded. No token
            // usage is stored.
            foreach (var message in messages)
            {
                chatMessages.Add(new AiMessageEntry
                {
                    MessageId = message.Id,
                    ChatId = chatId,
                    Timestamp = DateTime.UtcNow,
                    Content = message.Content,
                    Role = (int)message.Role
                });
            }

            await _AiMessageStore.LogMessages(chatMessages);
        }
        catch (Exception ex)
        {
            _Logger.LogError(ex, "Failed to bulk log chat messages for chat {chatId}", chatId);
        }
    }
}
