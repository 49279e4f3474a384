using System.Text;

namespace zalledor.AI;

/// <summary>
/// Cuts streamed markdown into whole lines, so a client never renders half a line (an unclosed
/// "**" or a table row cut short). What follows the last line break is kept for the next Feed.
/// </summary>
public class StreamingMarkdownParser
{
  private readonly StringBuilder _Pending = new StringBuilder();

  public IEnumerable<string> Feed(string text)
  {
    _Pending.Append(text);
    var pending = _Pending.ToString();
    var lastBreak = pending.LastIndexOf('\n');
    if (lastBreak < 0)
    {
      return Array.Empty<string>();
    }

    _Pending.Clear().Append(pending, lastBreak + 1, pending.Length - lastBreak - 1);
    return new[] { pending.Substring(0, lastBreak + 1) };
  }
}
