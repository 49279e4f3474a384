/*
 * Declares an authenticated AI controller whose two GET endpoints throw an exception as soon as
 * they are called. Alongside them sit helpers that build per-user cache keys, convert stored
 * messages into chat messages, and stream parsed markdown to a response pipe.
 */
using System.IO.Pipelines;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using zalledor.AI;
using zalledor.Authentication;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using OpenAI.Chat;
using ZiggyCreatures.Caching.Fusion;

namespace zalledor.Controllers;

internal sealed record PromptDto(
    string Text,
    float  Temperature = 0.7f);

internal sealed record StreamingChatCompletionUpdate(string Text, float Temperature = 0.7f);

public class AiController(ProxyAuthentication proxyAuthentication, IFusionCache cacheService) : BaseController
{
  private readonly ProxyAuthentication _ProxyAuthentication = proxyAuthentication;
  private readonly IFusionCache _CacheService = cacheService;

  private const int FLUSH_BUFFER_THRESHOLD = 30;

  /// <summary>
  /// Combines chat and user into one key; for example, chatId "abc" and user Id 5 give
  /// "ai:prompt:abc:5".
  /// </summary>
  private static string GetAiCacheKey(User user, string chatId) => $"ai:prompt:{chatId}:{user.Id}";

  [HttpGet]
  [IsJson]
  [Authentication(AuthenticationRole.User)]
  public Task<ActionResult> GetAiCache(User currentUser, string chatId) => throw new Exception("AiController is disabled");

  [HttpGet]
  [IsJson]
  [Authentication(AuthenticationRole.User)]
  public Task<ActionResult> ClearAiCache(User currentUser) => throw new Exception("AiController is disabled");

  /// <summary>
  /// Only Role.User becomes a user message; every other role maps to an assistant message.
  /// </summary>
  private static ChatMessage GetMessage(AiMessage message) => message.Role switch
  {
    Role.User => new UserChatMessage(message.Content),
    _ => new AssistantChatMessage(message.Content)
  };

  /// <summary>
  /// Sends nothing until the buffer holds more than 30 characters, so exactly 30 stays buffered and
  /// 31 triggers a write.
  /// </summary>
  private static async Task FlushBuffer(PipeWriter responseStream, StringBuilder currentBuffer,
    StreamingMarkdownParser parser, CancellationToken ct)
  {
    if (currentBuffer.Length <= FLUSH_BUFFER_THRESHOLD) return;

    var responseText = parser.Feed(currentBuffer.ToString());
    foreach (var text in responseText)
      await responseStream.WriteAsync(Encoding.UTF8.GetBytes(text), ct);
    // Clearing after writing keeps the same text from being fed to the parser twice.
    currentBuffer.Clear();
    // Flushing pushes the written chunk to the client now rather than waiting for more output.
    await responseStream.FlushAsync(ct);
  }
}

public class AiResponse
{
  public required string content { get; init; }
  public bool isDocument { get; init; } = false;
  public int inputTokenCount { get; init; }
  public int outputTokenCount { get; init; }
  public int cachedTokenCount { get; init; }
}
