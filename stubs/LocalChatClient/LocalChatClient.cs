// Plain stand-in for the hosted chat models (Gemini, Grok, OpenAI) that the web server (020) calls
// through Microsoft.Extensions.AI: none can be reached here, so this IChatClient answers from the
// messages it is given, without a model. The reply quotes the last user message, counts the turns of
// the conversation and names the first line of the system prompt and the tools offered. It streams
// word by word, stops at ChatOptions.MaxOutputTokens (one word counts as one token), and ends with an
// update that carries the finish reason and the usage (words in, words out).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;

namespace LocalAi
{
    public class LocalChatClient : IChatClient
    {
        private readonly ChatClientMetadata _Metadata;

        public LocalChatClient(string modelId)
        {
            _Metadata = new ChatClientMetadata("local", null, modelId);
        }

        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions options = null, CancellationToken cancellationToken = default)
        {
            return GetStreamingResponseAsync(messages, options, cancellationToken).ToChatResponseAsync(cancellationToken);
        }

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var list = messages.ToList();
            var words = Words(Answer(list, options));
            var finish = ChatFinishReason.Stop;
            if (options?.MaxOutputTokens is int max && words.Length > max)
            {
                words = words[..max];
                finish = ChatFinishReason.Length;
            }

            var responseId = Guid.NewGuid().ToString("N");
            for (var i = 0; i < words.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Yield();
                yield return Update(responseId, new TextContent(i == 0 ? words[i] : " " + words[i]));
            }

            var usage = new UsageDetails
            {
                InputTokenCount = list.Sum(m => (long)Words(m.Text).Length),
                OutputTokenCount = words.Length
            };
            usage.TotalTokenCount = usage.InputTokenCount + usage.OutputTokenCount;
            var last = Update(responseId, new UsageContent(usage));
            last.FinishReason = finish;
            yield return last;
        }

        private ChatResponseUpdate Update(string responseId, AIContent content)
        {
            return new ChatResponseUpdate(ChatRole.Assistant, new List<AIContent> { content })
            {
                ResponseId = responseId,
                MessageId = responseId,
                ModelId = _Metadata.DefaultModelId,
                CreatedAt = DateTimeOffset.UtcNow
            };
        }

        private static string Answer(List<ChatMessage> messages, ChatOptions options)
        {
            var lastUser = messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text?.Trim();
            var system = messages.FirstOrDefault(m => m.Role == ChatRole.System)?.Text?.Trim();
            var tools = options?.Tools?.Select(t => t.Name).ToList();

            var answer = string.IsNullOrEmpty(lastUser) ? "There is no question from you yet." : $"You wrote: \"{lastUser}\".";
            answer += $" This conversation holds {messages.Count(m => m.Role == ChatRole.User)} message(s) from you and {messages.Count(m => m.Role == ChatRole.Assistant)} from me.";
            if (!string.IsNullOrEmpty(system))
            {
                answer += $" My instructions begin: \"{system.Split('\n')[0].Trim()}\".";
            }
            answer += tools is { Count: > 0 } ? $" Tools offered: {string.Join(", ", tools)}." : " No tools were offered.";
            return answer;
        }

        private static string[] Words(string text)
        {
            return (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        public object GetService(Type serviceType, object serviceKey = null)
        {
            if (serviceKey != null)
            {
                return null;
            }
            if (serviceType == typeof(ChatClientMetadata))
            {
                return _Metadata;
            }
            return serviceType.IsInstanceOfType(this) ? this : null;
        }

        public void Dispose()
        {
        }
    }
}
