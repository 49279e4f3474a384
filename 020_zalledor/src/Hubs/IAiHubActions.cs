namespace zalledor.Hubs;

/// <summary>
/// Methods the server invokes on connected clients. None of them returns data to the server.
/// </summary>
public interface IAiHubActions
{
  // End-user facing messages
  Task AssistantMessageStarted(Guid messageId);
  Task AssistantMessageCompleted();

  /// <summary>
  /// Server sends tag name (e.g. "Plan")
  /// </summary>
  Task ActionTagDetected(string tag);

  /// <summary>
  /// Server sends streaming fragment of assistant message
  /// </summary>
  Task AssistantMessageFragment(string text);
}
