namespace zalledor.AI;

public static class AiConversationExtensions
{
  /// <summary>
  /// True when a message was already made from a tagged reply.
  /// </summary>
  public static bool HasActionTag(this AiConversation conversation)
  {
    return conversation.Messages.Any(m => !string.IsNullOrEmpty(m.ActionTag));
  }

  /// <summary>
  /// A chat answers in two passes (the first may hand over to a document prompt); a template
  /// section is generated directly.
  /// </summary>
  public static bool IsTwoStage(this AiConversation conversation)
  {
    return conversation.Context != "template-section";
  }
}
