/*
 * xUnit tests for the front-end shell pages and the AI chat endpoints, run against
 * ChatModelZalledorServer. That fixture first starts a local chat-model web app on a free port,
 * then points the server's AiEndpoint at it. The shell tests check the rendered HTML and the
 * framing header. The chat tests post JSON and parse the server-sent-event reply with SseAsync
 * into (event, data) pairs. Start-up order matters: the chat app must be listening, and its URL
 * known, before the base server starts and reads ExtraArguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    // The front-end shell pages (/app, /app/project/{shortcut}, /app/embed/...) and the AI chat
    // (ai/{action}) streamed as server-sent events, answered by the chat-model stand-in from the prompt.
    public class ShellAndAiTests : IClassFixture<ChatModelZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public ShellAndAiTests(ChatModelZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ShellPagesRenderAndOnlyTheEmbedOneMayBeFramed()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // "New clickthrough" makes one in the user's default workspace and opens it in the shell.
            using var created = await admin.GetAsync("clickthrough/new");
            Assert.Equal(HttpStatusCode.Redirect, created.StatusCode);
            var opened = created.Headers.Location.ToString();
            // Expects a six-character lowercase alphanumeric shortcut followed by /overview/; the
            // doubled braces produce the {6} quantifier inside the interpolated string.
            Assert.Matches($"^{_Server.BaseUrl}/app/project/[a-z0-9]{{6}}/overview/$", opened);
            // The URL ends in "shortcut/overview/", so splitting on '/' gives "" at [^1],
            // "overview" at [^2] and the shortcut at [^3]. It is upper-cased to match the og:title
            // checked below.
            var shortcut = opened.Split('/')[^3].ToUpperInvariant();
            Assert.Contains("<div id=\"app\">", await admin.GetStringAsync(opened));

            using var app = await admin.GetAsync("app");
            Assert.Equal(HttpStatusCode.OK, app.StatusCode);
            Assert.Contains("<div id=\"app\">", await app.Content.ReadAsStringAsync());
            // The normal shell forbids framing with DENY. The embed page below, fetched with a
            // fresh anonymous client, must send no X-Frame-Options header at all.
            Assert.Equal("DENY", app.Headers.GetValues("X-Frame-Options").Single());

            var project = await admin.GetStringAsync($"app/project/{shortcut}");
            Assert.Contains($"<meta property=\"og:title\" content=\"Quaratia Clickthrough &#xB7; {shortcut}\" />", project);
            // An unknown shortcut still renders the shell, with the generic title instead of a
            // project title.
            Assert.Contains("Quaratia Cloud", await admin.GetStringAsync("app/project/NOSUCH"));

            using var embed = await _Server.CreateClient().GetAsync("app/embed/project/" + shortcut);
            Assert.Equal(HttpStatusCode.OK, embed.StatusCode);
            Assert.Contains("<div id=\"app\">", await embed.Content.ReadAsStringAsync());
            Assert.False(embed.Headers.Contains("X-Frame-Options"));
        }

        [Fact]
        public async Task ChatAnswerIsStreamedFromThePrompt()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var chatId = Guid.NewGuid().ToString();
            // This exchange is part of the conversation, which is why the later answer counts 2
            // messages from the user and 1 reply.
            var start = await SseAsync(admin, "ai/StartConversation", new JObject { ["ChatId"] = chatId, ["Context"] = "chat" });
            Assert.Equal("complete", start.Last().Event);

            var events = await SseAsync(admin, "ai/SubmitPrompt", new JObject { ["ChatId"] = chatId, ["Prompt"] = "Name three colours of the rainbow" });

            // Take(2) and TakeLast(2) check both ends of the stream without fixing how many
            // fragments come in between.
            Assert.Equal(new[] { "assistantMessageStarted", "assistantMessageFragment" }, events.Take(2).Select(e => e.Event));
            Assert.Equal(new[] { "assistantMessageCompleted", "complete" }, events.TakeLast(2).Select(e => e.Event));
            // Fragment texts are joined in arrival order to rebuild the full answer.
            var answer = string.Concat(events.Where(e => e.Event == "assistantMessageFragment").Select(e => e.Data.Value<string>("text")));
            // The second user turn: the stand-in quotes it and counts the conversation kept in the cache.
            Assert.StartsWith("You wrote: \"Name three colours of the rainbow\". This conversation holds 2 message(s) from you and 1 from me.", answer);
        }

        [Fact]
        public async Task PromptsStopAtTheCreditLimitAndUnknownChatsAnswerAnError()
        {
            const string email = "ai-limit@example.com", password = "Ai-Limit-Passw0rd!";
            await _Server.CreateUserAsync(email, password);
            using var user = await _Server.LoginAsync(email, password);

            // A ChatId that was never started yields only an error event followed by complete.
            var unknown = await SseAsync(user, "ai/SubmitPrompt", new JObject { ["ChatId"] = Guid.NewGuid().ToString(), ["Prompt"] = "Hello?" });
            Assert.Equal(new[] { "error", "complete" }, unknown.Select(e => e.Event));

            // Just under the 24-hour limit: one more answer (whose cost is booked now) goes over it.
            var userId = (await ZalledorServer.DefaultWorkspaceAsync(user)).Value<string>("OwnerId");
            // "Old Guids=True" makes MySqlConnector map BINARY(16) columns to Guid, so the Guid
            // parameter matches the stored UserId bytes.
            await using (var connection = new MySqlConnection(_Server.DbConnectionString + ";Old Guids=True"))
            {
                await connection.OpenAsync();
                // The entry is stamped UTC_TIMESTAMP(), so it falls inside the 24-hour window.
                using var command = new MySqlCommand("INSERT INTO valdero_AiLedgerEntry (UserId, CreatedOn, Amount) VALUES (@user, UTC_TIMESTAMP(), 0.49999)", connection);
                command.Parameters.AddWithValue("@user", Guid.Parse(userId));
                await command.ExecuteNonQueryAsync();
            }
            var chatId = Guid.NewGuid().ToString();
            var answered = await SseAsync(user, "ai/StartConversation", new JObject { ["ChatId"] = chatId, ["Context"] = "chat" });
            Assert.Contains(answered, e => e.Event == "assistantMessageCompleted");

            var refused = await SseAsync(user, "ai/SubmitPrompt", new JObject { ["ChatId"] = chatId, ["Prompt"] = "One more, please" });
            // Single requires that a refused prompt produce exactly one event, with no trailing
            // complete event.
            Assert.Equal("aiCreditLimitReached", refused.Single().Event);
            Assert.Equal("You've reached your AI credit limit", refused.Single().Data.Value<string>("message"));
        }

        /// <summary>POSTs JSON and reads the whole event stream: "event: name" / "data: json" blocks.</summary>
        private static async Task<List<(string Event, JObject Data)>> SseAsync(HttpClient client, string path, JObject body)
        {
            using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(path, content);
            Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
            var text = await response.Content.ReadAsStringAsync();
            // The text is split on blank lines, and RemoveEmptyEntries drops the empty piece after
            // the final separator. Each block must have a one-line event first and a one-line data
            // second; otherwise Substring or JObject.Parse throws.
            return text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n'))
                .Select(lines => (lines[0].Substring("event: ".Length), JObject.Parse(lines[1].Substring("data: ".Length))))
                .ToList();
        }
    }

    /// <summary>
    /// The server with every model key set and AiEndpoint pointing its chat models at the stand-in
    /// (stubs/ChatModel.Server), hosted in the test on a free port.
    /// </summary>
    public class ChatModelZalledorServer : ZalledorServer, IAsyncLifetime
    {
        private WebApplication _ChatModel;
        private string _Endpoint;

        protected override IEnumerable<string> ExtraArguments => new[]
        {
            "--GeminiKey=local", "--GrokKey=local", "--OpenAiApiKey=local", $"--AiEndpoint={_Endpoint}/v1",
        };

        async Task IAsyncLifetime.InitializeAsync()
        {
            // Port 0 makes the OS pick a free port; after StartAsync, Urls reports the address
            // actually bound.
            _ChatModel = ChatModel.Server.Program.Build(new[] { "--Kestrel:Endpoints:Http:Url=http://127.0.0.1:0" });
            await _ChatModel.StartAsync();
            _Endpoint = _ChatModel.Urls.First();
            // The base server starts only after _Endpoint is set, because ExtraArguments reads it.
            await InitializeAsync();
        }

        async Task IAsyncLifetime.DisposeAsync()
        {
            // Shutdown runs in the reverse of start-up order: the server first, then the chat app
            // it calls.
            await DisposeAsync();
            await _ChatModel.StopAsync();
        }
    }
}
