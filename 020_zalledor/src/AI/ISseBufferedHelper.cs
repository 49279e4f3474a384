namespace zalledor.AI;

/// <summary>
/// Call AddDelta for each streamed chunk, then FlushRemainder once at the end.
/// </summary>
public interface ISseBufferedHelper
{
  /// <summary>
  /// Adds a delta and sends an SSE event if appropriate.
  /// </summary>
  Task AddDelta(string text, SseWriter sseWriter);

  /// <summary>
  /// Flushes the remaining content.
  /// </summary>
  Task FlushRemainder(SseWriter sseWriter);

  /// <summary>
  /// Gets the full text received.
  /// </summary>
  string FullText { get; }

  /// <summary>
  /// Gets whether a tag was detected.
  /// </summary>
  bool TagDetected { get; }
}
