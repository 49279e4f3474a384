/*
 * Implements the AI message store with both operations throwing NotSupportedException, so this
 * backend cannot record messages.
 */
using ValdeRo.Model.NH;

namespace zalledor.Services;

public class DbAiMessageStore : IAiMessageStore
{
    public Task LogMessage(AiMessageEntry message)
    {
        throw new NotSupportedException();
    }

    public Task LogMessages(List<AiMessageEntry> messages)
    {
        throw new NotSupportedException();
    }
}
