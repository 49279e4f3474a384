using ValdeRo.Model.NH;

namespace zalledor.Services;

/// <summary>
/// Keeps the transcript of AI chats, one entry per message.
/// </summary>
public interface IAiMessageStore
{
    Task LogMessage(AiMessageEntry message);

    Task LogMessages(List<AiMessageEntry> messages);
}
