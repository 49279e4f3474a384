namespace zalledor.AI;

/// <summary>
/// Body of ai/SubmitPrompt and ai/ClearMessages. A null prompt asks for a new answer to the
/// conversation as it stands; ReplyToMessageId branches the chat from that message.
/// </summary>
public class SubmitPromptRequest
{
  public string ChatId { get; set; } = "";
  public string? Prompt { get; set; }
  public Guid? ReplyToMessageId { get; set; }
}

/// <summary>
/// Body of ai/StartConversation: the chat id, what it is about, the client's metadata and any
/// messages to start from.
/// </summary>
public class StartConversationRequest
{
  public string ChatId { get; set; } = "";
  public string? Context { get; set; }
  public Dictionary<string, string>? Metadata { get; set; }
  public List<AiMessage>? InitialMessages { get; set; }
}
