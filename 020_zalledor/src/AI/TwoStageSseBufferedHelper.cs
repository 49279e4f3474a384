namespace zalledor.AI;

using System.Text;

/// <summary>
/// Holds back the first startBufferLen characters and checks them once for the tag. If the tag is
/// found, the whole reply is suppressed.
/// </summary>
public class TwoStageSseBufferedHelper : ISseBufferedHelper
{
  private readonly StringBuilder _Buffer = new StringBuilder();
  private readonly StringBuilder _FullText = new StringBuilder();
  private readonly int _StartBufferLen;
  private readonly int _ChunkBufferLen;
  private readonly string _Tag;
  private readonly Guid _MessageId;
  private bool _StartBufferChecked;

  public string FullText => _FullText.ToString();
  public bool TagDetected { get; private set; }

  public TwoStageSseBufferedHelper(int startBufferLen, int chunkBufferLen, string tag, Guid messageId)
  {
    _StartBufferLen = startBufferLen;
    _ChunkBufferLen = chunkBufferLen;
    _Tag = tag;
    _MessageId = messageId;
  }

  public async Task AddDelta(string text, SseWriter sseWriter)
  {
    if (string.IsNullOrEmpty(text))
    {
      // Empty delta — skip.
      return;
    }

    // Kept even while suppressed, so FullText still holds the tag and its payload.
    _FullText.Append(text);

    if (!TagDetected)
    {
      _Buffer.Append(text);

      // Fires on the delta that crosses the threshold, e.g. startBufferLen 50 with 30-character
      // deltas checks 60 characters. A later tag is streamed as text.
      if (!_StartBufferChecked && _Buffer.Length >= _StartBufferLen)
      {
        _StartBufferChecked = true;

        string bufferStr = _Buffer.ToString();
        if (bufferStr.Contains(_Tag, StringComparison.OrdinalIgnoreCase))
        {
          TagDetected = true;
          _Buffer.Clear();  // suppress everything accumulated
          return;
        }

        // Normal response — send buffered content and start event
        await sseWriter.SendEventAsync("assistantMessageStarted", new IdPayload<Guid>(_MessageId));
        await sseWriter.SendEventAsync("assistantMessageFragment", new TextPayload<string>(bufferStr));  // flush buffer
        _Buffer.Clear();
      }
      else if (_StartBufferChecked && _Buffer.Length >= _ChunkBufferLen)
      {
        // Send remainder of buffer accumulated during or after BufferStartLen
        await sseWriter.SendEventAsync("assistantMessageFragment", new TextPayload<string>(_Buffer.ToString()));
        _Buffer.Clear();
      }
    }
    // else: TagDetected → suppress entirely
  }

  /// <summary>
  /// A reply shorter than startBufferLen is sent here without a tag check. An empty reply sends no
  /// events.
  /// </summary>
  public async Task FlushRemainder(SseWriter sseWriter)
  {
    if (!TagDetected && _Buffer.Length > 0)
    {
      // Text beneath BufferStartLen - tag check may have never fired, need to send start event if not already fired and remainder of buffer.
      if (!_StartBufferChecked)
      {
        await sseWriter.SendEventAsync("assistantMessageStarted", new IdPayload<Guid>(_MessageId));
      }

      await sseWriter.SendEventAsync("assistantMessageFragment", new TextPayload<string>(_Buffer.ToString()));
      _Buffer.Clear();
    }
  }
}
