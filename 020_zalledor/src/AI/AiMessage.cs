namespace zalledor.AI;

/// <summary>
/// One message of a chat as kept in the cache with its conversation.
/// </summary>
public class AiMessage
{
  public Guid Id { get; set; }
  public Role Role { get; set; }
  public string Content { get; set; } = "";

  /// <summary>
  /// Set on a user message the server made from a tagged reply (e.g. "DocumentPrompt").
  /// </summary>
  public string? ActionTag { get; set; }
}
