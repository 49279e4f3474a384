namespace zalledor.AI;

/// <summary>
/// Sends each delta on as a fragment at once; there is no tag to look for.
/// </summary>
public class DirectSseBufferedHelper : ISseBufferedHelper
{
  private readonly System.Text.StringBuilder _FullText = new System.Text.StringBuilder();

  public string FullText => _FullText.ToString();
  public bool TagDetected => false;

  public async Task AddDelta(string text, SseWriter sseWriter)
  {
    if (string.IsNullOrEmpty(text))
    {
      return;
    }

    _FullText.Append(text);
    await sseWriter.SendEventAsync("assistantMessageFragment", new TextPayload<string>(text));
  }

  public Task FlushRemainder(SseWriter sseWriter) => Task.CompletedTask;
}
