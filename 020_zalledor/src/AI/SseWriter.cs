using System.Text.Json;

namespace zalledor.AI;

public record TextPayload<T>(T Text);

public record IdPayload<T>(T Id);

/// <summary>
/// Writes server-sent events to a response whose headers say text/event-stream: each event is
/// "event: name", then its payload as one line of JSON, then a blank line, flushed at once.
/// </summary>
public class SseWriter
{
  private static readonly JsonSerializerOptions _JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

  private readonly HttpResponse _Response;

  public SseWriter(HttpResponse response)
  {
    _Response = response;
  }

  public async Task SendEventAsync(string eventName, object payload)
  {
    var data = JsonSerializer.Serialize(payload, payload?.GetType() ?? typeof(object), _JsonOptions);
    await _Response.WriteAsync($"event: {eventName}\ndata: {data}\n\n");
    await _Response.Body.FlushAsync();
  }
}
