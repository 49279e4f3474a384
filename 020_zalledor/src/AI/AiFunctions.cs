using System.Text;
using Microsoft.Extensions.AI;

namespace zalledor.AI;

public static class AiFunctions
{
  /// <summary>
  /// The messages to send to the model for this conversation, led by the system prompt (also
  /// returned on its own). The prompt depends on the conversation's context and names its
  /// metadata.
  /// </summary>
  public static (List<ChatMessage>, string) GetSystemPrompt(AiConversation conversation)
  {
    var prompt = new StringBuilder(PromptConstants.SYSTEM_PROMPT);
    if (conversation.Context == "template-section")
    {
      prompt.Append('\n').Append(PromptConstants.TEMPLATE_SECTION_PROMPT);
    }
    else if (conversation.IsTwoStage() && !conversation.HasActionTag())
    {
      prompt.Append('\n').Append(PromptConstants.DOCUMENT_PROMPT_INSTRUCTION);
    }

    if (conversation.Metadata != null)
    {
      foreach (var (key, value) in conversation.Metadata)
      {
        prompt.Append('\n').Append(key).Append(": ").Append(value);
      }
    }

    var systemPrompt = prompt.ToString();
    var messages = new List<ChatMessage> { new ChatMessage(ChatRole.System, systemPrompt) };
    foreach (var message in conversation.Messages)
    {
      messages.Add(new ChatMessage(message.Role == Role.User ? ChatRole.User : ChatRole.Assistant, message.Content));
    }

    return (messages, systemPrompt);
  }
}
