/*
 * Streams AI chat replies over SignalR for conversations kept in FusionCache per user and chat.
 * StartConversation creates or reuses the cached conversation, and SubmitPrompt hands the prompt
 * to a background task. That task trims history for replies, appends the prompt and picks one of
 * two paths. The direct path streams one model response to the asking connection. The multi-pass
 * path streams a first response and, when its buffer detects the DocumentPrompt tag, feeds that
 * text back as a user message and runs the direct path. Each path appends its reply and writes the
 * conversation back to the cache; background failures are logged and not sent to the client.
 */
using System.Security.Claims;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.AI;
using NHibernate;
using Newtonsoft.Json;
using ZiggyCreatures.Caching.Fusion;

#pragma warning disable CA2201

namespace zalledor.Hubs
{
    public class AiHub : BaseHub<IAiHubActions>
    {
        /// <summary>
        /// Buffer sizes handed to TwoStageBufferedHelper along with TAG on the multi-pass path.
        /// </summary>
        private const int START_BUFFER_LEN = 25;
        private const int CHUNK_BUFFER_LEN = 25;

        private const StringComparison TAG_CMP = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// The helper watches for this tag in the first-pass text; when it is found, that text is
        /// fed back for a second pass.
        /// </summary>
        private const string TAG = "<DocumentPrompt>";

        private readonly IFusionCache _Cache;
        private readonly IHubContext<AiHub, IAiHubActions> _Hub;
        private readonly ILogger<AiHub> _Logger;
        private readonly IChatClient _ChatClient;
        /// <summary>
        /// The asking connection, taken while the hub call runs; replies go to it alone.
        /// </summary>
        private IAiHubActions _Caller = null!;

        public const string HUB_URL = "/hubs/ai";

        public AiHub(
            IFusionCache cache,
            IHubContext<AiHub, IAiHubActions> hub,
            ILogger<AiHub> logger,
            [FromKeyedServices("grok-3-mini")] IChatClient chatClient)
        {
            _Cache = cache;
            _Hub = hub;
            _Logger = logger;
            _ChatClient = chatClient;

            throw new Exception("AiHub is disabled");
        }

        #region CONVERSATIONS

        public Task SubmitPrompt(string chatId, string prompt, Guid? replyToMessageId)
        {
            var userId = Context.UserIdentifier ?? Context.ConnectionId;

            Console.WriteLine($"AiHub SubmitPrompt chatId: {chatId} prompt: {prompt} userId: {userId}");

            // Takes a proxy from the injected hub context instead of this hub instance, because
            // the background work keeps sending after the hub call has returned.
            _Caller = _Hub.Clients.Client(Context.ConnectionId);
            // The task runs until its first pending await before this call returns; the rest
            // continues in the background, and its errors are only logged.
            FireAndForget(() => ProcessPromptAsync(chatId, prompt, replyToMessageId));

            // Completes the client's invocation at once; replies arrive later through the
            // callbacks on _Caller.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Scopes a conversation to one user and one chat, e.g. ai:prompt:chat1:&lt;user guid&gt;,
        /// so the same chat id under two users maps to two entries.
        /// </summary>
        private static string GetAiCacheKey(Guid userId, string chatId)
        {
            return $"ai:prompt:{chatId}:{userId}";
        }

        /// <summary>
        /// Each write sets the entry again, so a conversation expires 24 hours after its last save,
        /// not after its creation.
        /// </summary>
        private void SetCacheValue(string cacheKey, AI.AiConversation conversation)
        {
            _Cache.Set(cacheKey, conversation, options =>
            {
                options.SetDuration(TimeSpan.FromMinutes(24 * 60)); // 24 hours
            });
        }

        /// <summary>
        /// Throws when the user identifier is missing or is not a GUID, e.g. on a connection with
        /// no user.
        /// </summary>
        public Guid GetUserId()
        {
            if (!Guid.TryParse(Context.UserIdentifier, out var userId))
            {
                throw new Exception("User identifier is not a valid GUID");
            }

            return userId;
        }

        public async Task StartConversation(string? context, string chatId, Dictionary<string, string>? metadata)
        {
            var userId = GetUserId();

            var cacheKey = GetAiCacheKey(userId, chatId);

            // FusionCache returns default value (null) when missing, doesn't throw for missing keys
            var conversation = await _Cache.GetOrDefaultAsync<AI.AiConversation>(cacheKey);

            // An existing conversation is kept as it is, so context and metadata passed for it
            // again are ignored; only a new conversation takes them.
            conversation ??= new AI.AiConversation
            {
                Context = context,
                Messages = [],
                Metadata = metadata
            };
            // Saving a conversation that was found renews its cache duration.
            SetCacheValue(cacheKey, conversation);

            // A template section gets an assistant reply streamed right away, without a user
            // prompt being added first.
            if (context == "template-section")
            {
                _Caller = _Hub.Clients.Client(Context.ConnectionId);
                FireAndForget(() => StartDirectResponse(cacheKey, conversation, Guid.NewGuid()));
            }
        }

        private void FireAndForget<T>(Func<T> action) where T : Task
        {
            FireAndForgetWrapper(action);
        }

        /// <summary>
        /// Awaits the work and logs any exception, so a failed background task is neither rethrown
        /// nor left unobserved.
        /// </summary>
        private async Task FireAndForgetWrapper<T>(Func<T> action) where T : Task
        {
            try
            {
                await action.Invoke();
            }
            catch (Exception e)
            {
                _Logger.LogError(e, "AiHub FireAndForgetWrapper error");
            }
        }

        private async Task ProcessPromptAsync(
            string chatId,
            string prompt,
            Guid? replyToMessageId)
        {
            try
            {
                // A non-GUID identifier throws here and ends in the catch below, so the client
                // receives nothing.
                if (!Guid.TryParse(Context.UserIdentifier, out var userId))
                {
                    throw new Exception("User identifier is not a valid GUID");
                }

                Console.WriteLine($"AiHub ProcessPrompt chatId: {chatId} prompt: {prompt} userId: {userId}");

                var cacheKey = GetAiCacheKey(userId, chatId);
                var conversation = await _Cache.GetOrDefaultAsync<AI.AiConversation>(cacheKey);

                // A prompt needs a conversation started by StartConversation within the cache
                // duration.
                if (conversation == null)
                {
                    Console.WriteLine($"AiHub ProcessPrompt conversation not found");
                    throw new Exception("Conversation not found");
                }

                if (replyToMessageId != null)
                {
                    // Replying to an earlier message drops everything after it. For example, with
                    // messages m0..m3 and m1 as the target, index 1 keeps m0 and m1, and the new
                    // prompt follows them.
                    var replyToIndex = conversation.Messages
                        .FindIndex(m => m.Id == replyToMessageId);

                    if (replyToIndex == -1)
                    {
                        Console.WriteLine($"AiHub ProcessPrompt replyToMessage not found");
                        throw new Exception("Reply to message not found");
                    }

                    // remove all messages after the reply to message id
                    conversation.Messages = conversation.Messages.Take(replyToIndex + 1).ToList();
                }

                // A null prompt with a reply id regenerates the answer from the trimmed history.
                if (prompt != null)
                {
                    conversation.Messages.Add(new AI.AiMessage
                    {
                        Id = Guid.NewGuid(),
                        Role = AI.Role.User,
                        Content = prompt
                    });
                }

                Console.WriteLine($"AiHub ProcessPrompt conversation: count={conversation.Messages.Count}");

                var hasActionTag = AI.AiConversationExtensions.HasActionTag(conversation);
                // When an action tag is present, IsTwoStage is not consulted and the direct path
                // runs.
                var isTwoStage = !hasActionTag && AI.AiConversationExtensions.IsTwoStage(conversation);

                Console.WriteLine($"AiHub ProcessPrompt hasActionTag: {hasActionTag} isTwoStage: {isTwoStage}");

                // Neither path writes the cache here; the response methods save the conversation,
                // prompt included, after adding the reply.
                if(isTwoStage)
                {
                    Console.WriteLine("AiHub ProcessPrompt starting multi-pass response");
                    var newMessageId = Guid.NewGuid();

                    FireAndForget(() => StartMultiPassResponse(cacheKey, conversation, newMessageId));
                    return;
                }
                else
                {
                    Console.WriteLine("AiHub ProcessPrompt starting direct response");
                    var newMessageId = Guid.NewGuid();
                    FireAndForget(() => StartDirectResponse(cacheKey, conversation, newMessageId));
                }
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, $"AiHub ProcessPrompt error");
            }
        }

        #endregion

        /// <summary>
        /// Adds usage figures to the caller's totals and streams text deltas to the asking client;
        /// reasoning text is only logged and never sent.
        /// </summary>
        private async Task ProcessChunk(
            ChatResponseUpdate chunk,
            AI.BufferedHelper buffers,
            UsageDetails usage)
        {
            foreach (var content in chunk.Contents)
            {
                if (content is UsageContent usageContent)
                {
                    usage.Add(usageContent.Details);
                    continue;
                }

                if (content is TextContent text)
                {
                    await buffers.AddDelta(text.Text, _Caller);

                    continue;
                }

                if (content is TextReasoningContent reasoningContent)
                {
                    Console.WriteLine("AiHub ProcessChunk reasoningContent: " + reasoningContent.Text);
                    continue;
                }
            }

            // The finish reason is only logged; it changes nothing that is stored or sent.
            if (chunk.FinishReason != null)
            {
                Console.WriteLine($"AiHub ProcessChunk finishReason: {chunk.FinishReason}");
            }
        }

        private async Task StartMultiPassResponse(
            string cacheKey,
            AI.AiConversation conversation,
            Guid newMessageId)
        {
            // Collects the first-pass text and decides, by TAG, whether a second pass follows.
            var buffers = new AI.TwoStageBufferedHelper(START_BUFFER_LEN, CHUNK_BUFFER_LEN, TAG, newMessageId);
            var usage = new UsageDetails();

            var chatOptions = GetChatOptions();
            // Only the message list from the returned tuple is sent to the model.
            var firstPassResponse = AI.AiFunctions.GetSystemPrompt(conversation);
            var messages = firstPassResponse.Item1;

            await foreach (var chunk in _ChatClient.GetStreamingResponseAsync(messages, chatOptions).ConfigureAwait(false))
            {
                await ProcessChunk(chunk, buffers, usage);
            }

            await buffers.FlushRemainder(_Caller);

            // When the tag is found, the client is told, the first-pass text becomes a user
            // message marked DocumentPrompt, and the direct pass answers it with newMessageId, so
            // that id ends up only on the final assistant reply.
            if (buffers.TagDetected)
            {
                Console.WriteLine("AiHub StartMultiPassResponse tag detected SECOND PASS");

                await _Caller.ActionTagDetected(TAG);

                conversation.Messages.Add(new AI.AiMessage
                {
                    Id = Guid.NewGuid(),
                    Role = AI.Role.User,
                    ActionTag = "DocumentPrompt",
                    Content = buffers.FullText
                });

                // Saved before the second pass, so the cached conversation already holds the
                // generated prompt if that pass fails.
                SetCacheValue(cacheKey, conversation);

                await StartDirectResponse(cacheKey, conversation, newMessageId);
            }
            else
            {
                // Without a tag, the first-pass text is the reply and takes newMessageId.
                conversation.Messages.Add(new AI.AiMessage
                {
                    Id = newMessageId,
                    Role = AI.Role.Assistant,
                    Content = buffers.FullText
                });

                SetCacheValue(cacheKey, conversation);
            }

            // The totals come from the first pass alone, since StartDirectResponse keeps no shared
            // usage; on the tag path they are logged after the second pass ends.
            var additionCounts = "";

            if (usage.AdditionalCounts != null)
            {
                additionCounts = string.Join(", ", usage.AdditionalCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}"));
            }

            Console.WriteLine($"AiHub StartMultiPassResponse USAGE: input={usage.InputTokenCount} output={usage.OutputTokenCount} {additionCounts}");
        }

        /// <summary>
        /// Built fresh for each call; include_usage asks the stream to report token usage, which
        /// arrives as UsageContent in ProcessChunk.
        /// </summary>
        private static ChatOptions GetChatOptions()
        {
            return new ChatOptions
            {
                MaxOutputTokens = AI.PromptConstants.DOC_GENERATION_MAX_OUTPUT_TOKEN_COUNT,
                AdditionalProperties = new AdditionalPropertiesDictionary
                {
                    { "reasoning_effort", "low" },
                    { "stream_options", new { include_usage = true } },
                }
            };
        }

        private async Task StartDirectResponse(
            string cacheKey,
            AI.AiConversation conversation,
            Guid newMessageId)
        {
            var options = GetChatOptions();

            var messages = AI.AiFunctions.GetSystemPrompt(conversation);
            var msgs = messages.Item1;

            var bufferedHelper = new AI.DirectBufferedHelper();

            // Sends the id ahead of the streamed text; the stored reply below gets the same id.
            await _Caller.AssistantMessageStarted(newMessageId);

            await foreach (var chunk in _ChatClient.GetStreamingResponseAsync(msgs, options))
            {
                // Usage is collected into a throwaway UsageDetails for each chunk and is not kept.
                await ProcessChunk(chunk, bufferedHelper, new UsageDetails());
            }

            await bufferedHelper.FlushRemainder(_Caller);

            // The reply is stored only after the stream ends; if streaming throws, nothing is
            // appended or saved.
            conversation.Messages.Add(new AI.AiMessage
            {
                Id = newMessageId,
                Role = AI.Role.Assistant,
                Content = bufferedHelper.FullText
            });

            SetCacheValue(cacheKey, conversation);
        }
    }
}
