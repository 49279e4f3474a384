using System.Text;
using Microsoft.AspNetCore.SignalR;
using zalledor.Hubs;

namespace zalledor.AI;

/// <summary>
/// The SignalR counterpart of ISseBufferedHelper (used by AiHub): call AddDelta for each streamed
/// chunk, then FlushRemainder once at the end.
/// </summary>
public abstract class BufferedHelper
{
  protected readonly StringBuilder _FullText = new StringBuilder();

  public string FullText => _FullText.ToString();
  public bool TagDetected { get; protected set; }

  public abstract Task AddDelta(string text, IAiHubActions client);

  public abstract Task FlushRemainder(IAiHubActions client);
}

/// <summary>
/// Sends each delta on at once.
/// </summary>
public class DirectBufferedHelper : BufferedHelper
{
  public override async Task AddDelta(string text, IAiHubActions client)
  {
    if (string.IsNullOrEmpty(text))
    {
      return;
    }

    _FullText.Append(text);
    await client.AssistantMessageFragment(text);
  }

  public override Task FlushRemainder(IAiHubActions client) => Task.CompletedTask;
}

/// <summary>
/// Holds back the first startBufferLen characters and checks them once for the tag, as
/// TwoStageSseBufferedHelper does; a reply with the tag is not sent at all.
/// </summary>
public class TwoStageBufferedHelper : BufferedHelper
{
  private readonly StringBuilder _Buffer = new StringBuilder();
  private readonly int _StartBufferLen;
  private readonly int _ChunkBufferLen;
  private readonly string _Tag;
  private readonly Guid _MessageId;
  private bool _StartBufferChecked;

  public TwoStageBufferedHelper(int startBufferLen, int chunkBufferLen, string tag, Guid messageId)
  {
    _StartBufferLen = startBufferLen;
    _ChunkBufferLen = chunkBufferLen;
    _Tag = tag;
    _MessageId = messageId;
  }

  public override async Task AddDelta(string text, IAiHubActions client)
  {
    if (string.IsNullOrEmpty(text))
    {
      return;
    }

    _FullText.Append(text);
    if (TagDetected)
    {
      return;
    }

    _Buffer.Append(text);
    if (!_StartBufferChecked && _Buffer.Length >= _StartBufferLen)
    {
      _StartBufferChecked = true;
      var bufferStr = _Buffer.ToString();
      _Buffer.Clear();
      if (bufferStr.Contains(_Tag, StringComparison.OrdinalIgnoreCase))
      {
        TagDetected = true;
        return;
      }

      await client.AssistantMessageStarted(_MessageId);
      await client.AssistantMessageFragment(bufferStr);
    }
    else if (_StartBufferChecked && _Buffer.Length >= _ChunkBufferLen)
    {
      await client.AssistantMessageFragment(_Buffer.ToString());
      _Buffer.Clear();
    }
  }

  public override async Task FlushRemainder(IAiHubActions client)
  {
    if (!TagDetected && _Buffer.Length > 0)
    {
      if (!_StartBufferChecked)
      {
        await client.AssistantMessageStarted(_MessageId);
      }

      await client.AssistantMessageFragment(_Buffer.ToString());
      _Buffer.Clear();
    }
  }
}
