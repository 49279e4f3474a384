// Plain stand-in for the hosted chat models (Gemini, Grok, OpenAI) that the web server (020) asks through the
// OpenAI client: none can be reached here, so this HTTP service on 127.0.0.1 answers the OpenAI-compatible
// "chat/completions" request with no model behind it. The reply quotes the last user message, counts the turns
// of the conversation and names the first line of the system prompt and the tools offered. It is streamed word by
// word as server-sent events, stops at max_completion_tokens (one word counts as one token), and ends with the
// finish reason and, when asked through stream_options, the usage (words in, words out).
// Start: dotnet run --project stubs/ChatModel.Server -- --urls http://127.0.0.1:5280
// and the server (020) with --GeminiKey=local --GrokKey=local --OpenAiApiKey=local --AiEndpoint=http://127.0.0.1:5280/v1
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ChatModel.Server;

public static class Program
{
    public const string DEFAULT_URL = "http://127.0.0.1:5280";

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        if (!args.Any(a => a.StartsWith("--urls", StringComparison.Ordinal)) && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") == null)
        {
            app.Urls.Add(DEFAULT_URL);
        }
        await app.RunAsync();
    }

    /// <summary>Builds the service; the caller adds the address and starts it.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.MapPost("/{**path}", Complete);
        return app;
    }

    private static async Task Complete(HttpContext context)
    {
        var request = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
        if (!(context.Request.Path.Value ?? "").EndsWith("chat/completions", StringComparison.Ordinal) || request?["messages"] is not JsonArray messages
            || request["stream"]?.GetValue<bool>() != true)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new { error = new { message = "Only streamed chat completions are answered here.", type = "invalid_request_error" } });
            return;
        }

        var turns = messages.OfType<JsonObject>().Select(m => (Role: m["role"]?.GetValue<string>(), Text: Text(m["content"]))).ToList();
        var words = Words(Answer(turns, request["tools"] as JsonArray));
        var finish = "stop";
        var max = (request["max_completion_tokens"] ?? request["max_tokens"])?.GetValue<int>();
        if (max is int limit && words.Length > limit)
        {
            words = words[..limit];
            finish = "length";
        }

        var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
        var model = request["model"]?.GetValue<string>();
        context.Response.ContentType = "text/event-stream";
        for (var i = 0; i < words.Length; i++)
        {
            await Send(context, Chunk(id, model, new JsonObject { ["role"] = "assistant", ["content"] = i == 0 ? words[i] : " " + words[i] }, null));
        }
        await Send(context, Chunk(id, model, new JsonObject(), finish));
        if (request["stream_options"]?["include_usage"]?.GetValue<bool>() == true)
        {
            var input = turns.Sum(t => Words(t.Text).Length);
            var usage = Chunk(id, model, null, null);
            usage["usage"] = new JsonObject { ["prompt_tokens"] = input, ["completion_tokens"] = words.Length, ["total_tokens"] = input + words.Length };
            await Send(context, usage);
        }
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    private static JsonObject Chunk(string id, string model, JsonObject delta, string finish)
    {
        var choices = new JsonArray();
        if (delta != null)
        {
            choices.Add(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish });
        }
        return new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model, ["choices"] = choices,
        };
    }

    private static async Task Send(HttpContext context, JsonObject chunk)
    {
        await context.Response.WriteAsync($"data: {chunk.ToJsonString()}\n\n");
        await context.Response.Body.FlushAsync();
    }

    /// <summary>A message's content: a string, or an array of parts whose text parts are joined.</summary>
    private static string Text(JsonNode content)
    {
        return content switch
        {
            JsonArray parts => string.Concat(parts.OfType<JsonObject>().Select(p => p["text"]?.GetValue<string>())),
            JsonValue value => value.GetValue<string>(),
            _ => null,
        };
    }

    private static string Answer(List<(string Role, string Text)> turns, JsonArray tools)
    {
        var lastUser = turns.LastOrDefault(t => t.Role == "user").Text?.Trim();
        var system = turns.FirstOrDefault(t => t.Role is "system" or "developer").Text?.Trim();
        var toolNames = tools?.Select(t => t?["function"]?["name"]?.GetValue<string>()).ToList();

        var answer = string.IsNullOrEmpty(lastUser) ? "There is no question from you yet." : $"You wrote: \"{lastUser}\".";
        answer += $" This conversation holds {turns.Count(t => t.Role == "user")} message(s) from you and {turns.Count(t => t.Role == "assistant")} from me.";
        if (!string.IsNullOrEmpty(system))
        {
            answer += $" My instructions begin: \"{system.Split('\n')[0].Trim()}\".";
        }
        answer += toolNames is { Count: > 0 } ? $" Tools offered: {string.Join(", ", toolNames)}." : " No tools were offered.";
        return answer;
    }

    private static string[] Words(string text)
    {
        return (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    }
}
