namespace zalledor.AI;

/// <summary>
/// A chat as kept in the cache per user and chat id: what it is about (Context, e.g. "chat" or
/// "template-section"), the client's metadata and the messages so far.
/// </summary>
public class AiConversation
{
  public string? Context { get; set; }
  public List<AiMessage> Messages { get; set; } = new List<AiMessage>();
  public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
}
