/*
 * Streams AI chat replies to the client as server-sent events and keeps each conversation in the
 * fusion cache under a per-chat, per-user key. Every action first runs a shared gate: the
 * sub-instance AI switch and the user's credit limit. StartConversation builds or reuses a cached
 * conversation, and SubmitPrompt appends a prompt through ProcessPromptAsync; both end in
 * StartDirectResponse. That method streams model chunks through a buffered helper, adds up token
 * usage, appends the assistant reply and writes the conversation back to the cache. Callers then
 * price the usage, record a ledger entry and the chat log, and report analytics.
 */
using zalledor.AI;
using zalledor.Authentication;
using zalledor.Services;
using zalledor.Utils;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using ZiggyCreatures.Caching.Fusion;

namespace zalledor.Controllers;

public class AiSseController : BaseController
{
	private readonly ProxyAuthentication _ProxyAuthentication;
	private readonly IFusionCache _Cache;
	private readonly ILogger<AiSseController> _Logger;
	/// <summary>
	/// Keyed client; CHAT_MODEL below names the same model and is used for seeding and cost lookup,
	/// so both must change together.
	/// </summary>
	private readonly IChatClient _ChatClient;
	private readonly AnalyticsService _AnalyticsService;
	private readonly AiChatDataService _AiChatDataService;
	private readonly DbSessionManager _DbSessionManager;

	public AiSseController(ProxyAuthentication proxyAuthentication, IFusionCache cache, ILogger<AiSseController> logger, [FromKeyedServices("gemini-2.5-flash-lite")] IChatClient chatClient, AnalyticsService analyticsService, AiChatDataService aiChatDataService, DbSessionManager dbSessionManager)
	{
		_ProxyAuthentication = proxyAuthentication;
		_Cache = cache;
		_Logger = logger;
		_ChatClient = chatClient;
		_AnalyticsService = analyticsService;
		_AiChatDataService = aiChatDataService;
		_DbSessionManager = dbSessionManager;
	}

    const int START_BUFFER_LEN = 25;
    const int CHUNK_BUFFER_LEN = 25;
	const StringComparison TAG_CMP = StringComparison.OrdinalIgnoreCase;
	const string TAG = "<DocumentPrompt>";
	const string CHAT_MODEL = "gemini-2.5-flash-lite";

	SseWriter StartSseResponse(HttpResponse response)
	{
		// The event-stream type and no-cache keep the response open and unstored.
		// X-Accel-Buffering: no tells proxies that honour it not to hold back events.
		response.Headers.Append("Content-Type", "text/event-stream");
		response.Headers.Append("Cache-Control", "no-cache");
		response.Headers.Append("X-Accel-Buffering", "no");
		return new SseWriter(response);
	}

	/// <summary>
	/// Sends an event only on failure and returns false; the caller must then stop. If no writer is
	/// passed, as in ClearMessages, SSE headers are started here anyway.
	/// </summary>
	private async Task<bool> DoAiChecks(HttpContext context, User currentUser, SseWriter? sseWriter = null)
	{
		sseWriter ??= StartSseResponse(Response);

		if (HostUrlFunctions.IsSubInstance(HttpContext))
		{
			var subInstance = HostUrlFunctions.GetSubInstanceObject(HttpContext);
			sseWriter ??= StartSseResponse(Response);

			// A sub-instance host whose object cannot be resolved is treated the same as one with
			// AI turned off.
			if (subInstance == null || subInstance.DisableAi)
			{
				await sseWriter.SendEventAsync("aiDisabled", new { message = "AI is disabled for this organization" });
				return false;
			}
		}

		var userSession = _DbSessionManager.Current();

		if (AiLedgerEntry.IsUserOverAiCreditLimit(currentUser,userSession))
		{
			sseWriter ??= StartSseResponse(Response);
			await sseWriter.SendEventAsync("aiCreditLimitReached", new { message = "You've reached your AI credit limit" });
			return false;
		}
		return true;
	}


	[HttpPost]
	[Authentication(AuthenticationRole.User)]
	public async Task SubmitPrompt([FromBody] SubmitPromptRequest request, User currentUser, CancellationToken cancellationToken)
	{
		var sseWriter = StartSseResponse(Response);

		// A failed check returns before the try block, so no complete event follows the aiDisabled
		// or aiCreditLimitReached event.
		if(await DoAiChecks(HttpContext, currentUser, sseWriter) is false)
		{
			return;
		}


		var userId = currentUser.Id;
		var cacheKey = GetAiCacheKey(userId, request.ChatId);
		var conversation = await _Cache.GetOrDefaultAsync<AiConversation>(cacheKey);

		try
		{
			Console.WriteLine($"AiSse SubmitPrompt chatId: {request.ChatId} prompt: {request.Prompt} userId: {userId}");
			await ProcessPromptAsync(currentUser, request.ChatId, request.Prompt, request.ReplyToMessageId, sseWriter, cancellationToken);
		}
		catch (Exception ex)
		{
			_Logger.LogError(ex, "AiSse SubmitPrompt error");
			await sseWriter.SendEventAsync("error", new { message = "An error occurred processing your request" });
		}
		finally
		{
			// Sent after success and after the error event alike, so the client always gets a
			// final event once past the checks.
			await sseWriter.SendEventAsync("complete", new { });
		}
	}

	[HttpPost]
	[Authentication(AuthenticationRole.User)]
	public async Task ClearMessages([FromBody] SubmitPromptRequest request, User currentUser, CancellationToken cancellationToken)
	{

		if (await DoAiChecks(HttpContext, currentUser) is false)
		{
			return;
		}


		Console.WriteLine("AiSse ClearMessages");
		var userId = currentUser.Id;
		var cacheKey = GetAiCacheKey(userId, request.ChatId);
		var conversation = await _Cache.GetOrDefaultAsync<AiConversation>(cacheKey);
		// Does nothing when nothing is cached. Otherwise only the message list is emptied; Context
		// and Metadata stay, and the write restarts the 24-hour lifetime.
		if (conversation != null)
		{
			Console.WriteLine($"AiSse ClearMessages conversation: {conversation.Messages.Count}");
			conversation.Messages = new List<AiMessage>();
			SetCacheValue(cacheKey, conversation);
		}
	}

	[HttpPost]
	[Authentication(AuthenticationRole.User)]
	public async Task StartConversation([FromBody] StartConversationRequest request, User currentUser, CancellationToken cancellationToken)
	{
		var sseWriter = StartSseResponse(Response);

		if (await DoAiChecks(HttpContext, currentUser, sseWriter) is false)
		{
			return;
		}

		var userId = currentUser.Id;

		var userSession = _DbSessionManager.Current();
		if (AiLedgerEntry.IsUserOverAiCreditLimit(currentUser, userSession))
		{
			await sseWriter.SendEventAsync("aiCreditLimitReached", new { message = "You've reached your AI credit limit" });
			return;
		}

		try
		{
			var cacheKey = GetAiCacheKey(userId, request.ChatId);
			var conversation = await _Cache.GetOrDefaultAsync<AiConversation>(cacheKey);
			// A cached conversation is reused as is, so Context and Metadata from a later request
			// are ignored for it.
			if (conversation == null)
			{
				conversation = new AiConversation
				{
					Context = request.Context,
					Messages = new List<AiMessage>(),
					Metadata = request.Metadata ?? new Dictionary<string, string>()
				};
			}

			if (request.InitialMessages is not null)
			{
				var now = DateTimeOffset.UtcNow;
				// Version 7 GUIDs embed their timestamp, so offsetting by i milliseconds keeps ids
				// sortable in list order: three messages get now, now+1ms and now+2ms.
				for(var i=0;i<request.InitialMessages.Count;i++)
				{
					var initialMessage = request.InitialMessages[i];
					Console.WriteLine($"AiSse StartConversation initial message: {initialMessage.Role} {initialMessage.Content}");
					conversation.Messages.Add(new AiMessage
					{
						Id = Guid.CreateVersion7(now.AddMilliseconds(i)),
						Role = initialMessage.Role,
						Content = initialMessage.Content
					});
				}
			}

			// Seeds a user message only when the list is still empty after the initial messages.
			// Its wording depends on Context: "template-section", "chat", or a generic fallback.
			if (AiModels.IsGemini(CHAT_MODEL) && !conversation.Messages.Any())
			{
				var prompt = "Based on the context, provide the initial response.";
				if (request.Context == "template-section")
				{
					prompt = "Generate the initial content for the template section.";
				}
				else if (request.Context == "chat")
				{
					prompt = "Ask how you can help";
				}

				conversation.Messages.Add(new AiMessage
				{
					Id = Guid.CreateVersion7(),
					Role = Role.User,
					Content = prompt
				});
			}

			SetCacheValue(cacheKey, conversation);

			// For "chat", ChatId must be a GUID. Guid.Parse throws otherwise, which lands in the
			// catch and sends the error event.
			if (request.Context == "chat")
			{
				_AiChatDataService.SaveUserToAiChatMapping(currentUser, Guid.Parse(request.ChatId));
				await _AiChatDataService.BulkLogChatMessagesAsync(Guid.Parse(request.ChatId), conversation.Messages);
			}

			// The new id is announced in assistantMessageStarted and stored on the reply, so the
			// client can match streamed text to the saved message.
			var usageDetails = await StartDirectResponse(cacheKey, conversation,  Guid.CreateVersion7(), sseWriter, cancellationToken);
			var model = AiModels.GetAiModel(CHAT_MODEL);		

			var usageCost = model.CalculateCost(usageDetails);
			_AiChatDataService.SaveAiLedgerEntry(currentUser, usageCost);
			if (request.Context == "chat")
			{
				await _AiChatDataService.SaveChatInteractionAsync(currentUser, Guid.Parse(request.ChatId), conversation.Messages.Last(), usageDetails);
			}
			// The "snippet" metadata value is passed as the client type; it is null when the key
			// is absent.
			var clientType = conversation.Metadata.GetValueOrDefault("snippet");
			await _AnalyticsService.AiChatStarted(currentUser, request.ChatId, usageCost, clientType);
		}
		catch (Exception ex)
		{
			_Logger.LogError(ex, "AiSse StartConversation error");
			await sseWriter.SendEventAsync("error", new { message = "An error occurred starting the conversation" });
		}
		finally
		{
			await sseWriter.SendEventAsync("complete", new { });
		}
	}

	async Task ProcessPromptAsync(User currentUser, string chatId, string? prompt, Guid? replyToMessageId, SseWriter sseWriter, CancellationToken cancellationToken)
	{
		Console.WriteLine($"AiSse ProcessPrompt chatId: {chatId} prompt: {prompt} userId: {currentUser.Id}");
		var cacheKey = GetAiCacheKey(currentUser.Id, chatId);
		var conversation = await _Cache.GetOrDefaultAsync<AiConversation>(cacheKey);
		if (conversation == null)
		{
			Console.WriteLine($"AiSse ProcessPrompt conversation not found");
			// Prompts need a conversation already cached by StartConversation. After expiry or a
			// different user, this throws, and SubmitPrompt turns that into an error event.
			throw new Exception("Conversation not found");
		}
		
	
		if (replyToMessageId.HasValue)
		{

			// Replying to an earlier message drops everything after it. If the id is at index 2,
			// Take(3) keeps messages 0 to 2, and the new prompt follows them.
			var replyToIndex = conversation.Messages.FindIndex(m => m.Id == replyToMessageId);
			if (replyToIndex < 0)
			{
				Console.WriteLine($"AiSse ProcessPrompt replyToMessage not found");
				throw new Exception("Reply to message not found");
			}
			conversation.Messages = conversation.Messages.Take(replyToIndex+1).ToList();
		}

		// A null prompt adds nothing, so the model answers the existing history, for example after
		// a reply truncation.
		if (prompt != null)
		{
			conversation.Messages.Add(new AiMessage
			{
				Id = Guid.CreateVersion7(),
				Role = Role.User,
				Content = prompt
			});
		}
		// Logs the user side with no usage. The second call below logs the assistant reply with
		// its usage.
		await _AiChatDataService.SaveChatInteractionAsync(currentUser, Guid.Parse(chatId), conversation.Messages.Last(), null);

		Console.WriteLine($"AiSse ProcessPrompt conversation: count={conversation.Messages.Count}");
		Console.WriteLine("AiSse ProcessPrompt starting direct response");

		var usageDetails = await StartDirectResponse(cacheKey, conversation,  Guid.CreateVersion7(), sseWriter, cancellationToken);

		var model = AiModels.GetAiModel(CHAT_MODEL);		
		var usageCost = model.CalculateCost(usageDetails);
		_AiChatDataService.SaveAiLedgerEntry(currentUser, usageCost);
		await _AiChatDataService.SaveChatInteractionAsync(currentUser, Guid.Parse(chatId), conversation.Messages.Last(), usageDetails);

		var clientType = conversation.Metadata.GetValueOrDefault("snippet");
		await _AnalyticsService.AiPromptSubmitted(currentUser, chatId, usageCost, clientType);

	}

	private async Task<UsageDetails> StartDirectResponse(string cacheKey, AiConversation conversation, Guid newMessageId, SseWriter sseWriter, CancellationToken cancellationToken)
	{
		var options = GetChatOptions();
		// Only the message list is used; the second value from GetSystemPrompt is discarded.
		var (msgs, _) = AiFunctions.GetSystemPrompt(conversation);

		var bufferedHelper = new DirectSseBufferedHelper();
		await sseWriter.SendEventAsync("assistantMessageStarted", new { id = newMessageId });

		var usageDetails = new UsageDetails();
		await foreach (var chunk in _ChatClient.GetStreamingResponseAsync(msgs, options, cancellationToken))
		{
			// Chunks with no contents are skipped, including any cancellation check. Cancellation
			// stops reading, but the partial text is still flushed, stored and billed below.
			if (chunk.Contents.Count > 0)
			{
				if (cancellationToken.IsCancellationRequested)
				{
					break;
				}
				await ProcessChunk(chunk, bufferedHelper,  usageDetails, sseWriter);
			}
		}
		// Flushes text the helper is still holding so the client receives the complete reply
		// before the completed event.
		await bufferedHelper.FlushRemainder(sseWriter);

		conversation.Messages.Add(new AiMessage
		{
			Id = newMessageId,
			Role = Role.Assistant,
			Content = bufferedHelper.FullText
		});
		Console.WriteLine($"AiSse StartDirectResponse conversation: {bufferedHelper.FullText}");
		// The reply is appended and cached before assistantMessageCompleted, so a follow-up prompt
		// sees it.
		SetCacheValue(cacheKey, conversation);
		await sseWriter.SendEventAsync("assistantMessageCompleted", new { });

		return usageDetails;
	}


	async Task ProcessChunk(ChatResponseUpdate chunk, ISseBufferedHelper buffers, UsageDetails usage, SseWriter sseWriter)
	{
	

		foreach (var content in chunk.Contents)
		{
			switch (content)
			{
				case UsageContent usageContent:
					// Usage may arrive spread over chunks; Add sums it into the shared instance
					// that callers price afterwards.
					usage.Add(usageContent.Details);
					break;
				case TextContent textContent:
					await buffers.AddDelta(textContent.Text, sseWriter);
					break;
				// Reasoning text is only written to the console; it is never streamed or stored in
				// the reply.
				case TextReasoningContent reasoningContent:
					Console.WriteLine($"AiSse ProcessChunk reasoningContent: {reasoningContent.Text}");
					break;
			}
		}

		// Logging only: the summed input, output and extra token counts are printed once a finish
		// reason arrives.
		if (chunk.FinishReason.HasValue)
		{
			Console.WriteLine($"AiSse ProcessChunk finishReason: {chunk.FinishReason}");
			var additionalCounts = "";
			if (usage.AdditionalCounts is not null)
			{
				additionalCounts = string.Join(", ", usage.AdditionalCounts.Select(kvp => $"{kvp.Key}:{kvp.Value}"));
			}
			Console.WriteLine($"AiSse ProcessChunk USAGE: input={usage.InputTokenCount} output={usage.OutputTokenCount} {additionalCounts}");
		}
	}

	/// <summary>
	/// Example: chat "abc" for user U gives "ai:prompt:abc:U". A user can only reach their own copy
	/// of a chat.
	/// </summary>
	static string GetAiCacheKey(Guid userId, string chatId) => $"ai:prompt:{chatId}:{userId}";

	/// <summary>
	/// 1440 minutes is 24 hours, measured from each write, so every change extends the
	/// conversation's lifetime.
	/// </summary>
	void SetCacheValue(string cacheKey, AiConversation conversation) => _Cache.Set(cacheKey, conversation, options => options.SetDuration(TimeSpan.FromMinutes(1440)));


	static ChatOptions GetChatOptions()
	{
		var options = new ChatOptions()
		{
			MaxOutputTokens = PromptConstants.DOC_GENERATION_MAX_OUTPUT_TOKEN_COUNT
		};

		// stream_options with include_usage asks for token usage within the stream. That usage
		// arrives as UsageContent and feeds the cost calculation.
		options.AdditionalProperties = new AdditionalPropertiesDictionary
		{
			["stream_options"] = new { include_usage = true }
		};

		return options;
	}
}
