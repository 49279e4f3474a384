/*
 * Checks the Slack and Teams text built from notification rows, with no database. Each row is
 * built in memory with one shared project, a fixed creator email and a message containing quotes,
 * and its JSON is decoded back with Decode before the row and the decoded message go to a builder.
 * The static constructor sets LastUsedHost once for the process, and the "config" collection keeps
 * this class from running at the same time as other classes that set AxConfig. The expected
 * strings show the creator named by the local part of the email ("ann") and links built from the
 * payload's HostUrl and the shortcut code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using NotificationManager;
using NotificationManager.MicrosoftTeams;
using Quaratia.Cloud.Mailer.Templates;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Xunit;

namespace NotificationManager.Tests
{
    // AxConfig is one per process: the classes that set it up run one after the other.
    [Collection("config")]
    public class MessageBuilderTests
    {
        /// <summary>
        /// Runs once, before the first test of the class uses the builders.
        /// </summary>
        static MessageBuilderTests()
        {
            AxConfig.Init(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["LastUsedHost"] = "chat.test",
            }).Build());
        }

        /// <summary>
        /// "ABC123" is the code the expected links contain, and "Checkout" the project name in
        /// titles and labels.
        /// </summary>
        private static readonly ShortcutKey Shortcut = new ShortcutKey { Name = "Checkout", Shortcut = "ABC123", Type = FileType.Prototype };

        /// <summary>A notification row as the server stores it.</summary>
        private static NotificationEvent Row<TPayload>(NotificationSourceType type, NotificationAction action, TPayload payload) where TPayload : IPayload
        {
            // The quotes in Message check that the text survives JSON encoding unchanged in the
            // built messages.
            return new NotificationEvent
            {
                ShortcutKey = Shortcut,
                SourceTypeId = type,
                SourceId = Guid.NewGuid(),
                CreatedOn = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc),
                MessageShort = new NotificationMessage<TPayload> { Action = action, Message = "Looks \"good\"", CreatorEmail = "ann@example.com", Payload = payload }.ToJson()
            };
        }

        /// <summary>
        /// Also checks the top-level type, then returns the body array of the first attachment's
        /// card: element 0 is the title and element 1 the sentence.
        /// </summary>
        private static JsonElement TeamsBody(NotificationEvent row)
        {
            var json = JsonDocument.Parse(MicrosoftTeamsMessageBuilder.GetMsTeamsMessage(row, row.Decode())).RootElement;
            Assert.Equal("message", json.GetProperty("type").GetString());
            return json.GetProperty("attachments")[0].GetProperty("content").GetProperty("body");
        }

        [Fact]
        public void CommentRowBecomesSlackAndTeamsMessages()
        {
            var original = Row(NotificationSourceType.Discussions, NotificationAction.New,
                new DiscussionPayload { DiscussionType = DiscussionType.Issue, PageName = "Home", IssueCode = "7", HostUrl = "https://chat.test/" });

            var slack = JsonDocument.Parse(SlackMessageBuilder.GetSlackMessage(original, original.Decode())).RootElement;
            // Slack shows the project name in bold in the top-level text.
            Assert.Equal("*Checkout*", slack.GetProperty("text").GetString());
            var attachment = slack.GetProperty("attachments")[0];
            // Slack links are "<url|label>"; the page comes from the payload's PageName "Home" and
            // the issue code from IssueCode.
            Assert.Equal("ann created <https://chat.test/ABC123/?p=Home&type=issue&issueCode=7|a comment> on the page <https://chat.test/ABC123/?p=Home|Home>",
                attachment.GetProperty("pretext").GetString());
            Assert.Equal("Looks \"good\"", attachment.GetProperty("text").GetString());

            var body = TeamsBody(original);
            Assert.Equal("Checkout", body[0].GetProperty("text").GetString());
            // Teams uses Markdown links, and the expected sentence uses the project name
            // "Checkout" both as the p= value and as the page label, where the Slack text used
            // "Home".
            Assert.Equal("ann created [a comment](https://chat.test/ABC123/?p=Checkout&type=issue&issueCode=7) on the page [Checkout](https://chat.test/ABC123/?p=Checkout)", body[1].GetProperty("text").GetString());

            // A reply names its thread: the event's source is the reply, under the issue's text.
            var reply = Row(NotificationSourceType.Discussions, NotificationAction.New,
                new DiscussionPayload { DiscussionType = DiscussionType.Reply, PageName = "Home", IssueCode = "7", IssueDescription = "Fix the header", HostUrl = "https://chat.test/" });
            var pretext = JsonDocument.Parse(SlackMessageBuilder.GetSlackMessage(reply, reply.Decode())).RootElement.GetProperty("attachments")[0].GetProperty("pretext").GetString();
            // The reply link carries the event's SourceId as commentId.
            Assert.Contains($"&commentId={reply.SourceId}|a reply>", pretext);
            Assert.EndsWith("under \"Fix the header\"", pretext);
        }

        [Fact]
        public void MentionAndVersionRowsLinkWhereTheyHappened()
        {
            // A mention in a Disko comment links to its object in both messages.
            var mention = Row(NotificationSourceType.DiskoMentions, NotificationAction.New,
                new DiskoMentionPayload { MentionType = DiskoMentionType.DiagramObject, HostUrl = "https://chat.test/", MentionedUsers = new List<DiskoMentionUserInfo> { new() { Nickname = "Bo" }, new() { DisplayEmail = "cy@example.com" } } });
            // The object id is formatted with "N" (32 hex digits, no hyphens), and there is no
            // slash before the query.
            var objectLink = $"https://chat.test/ABC123?object={mention.SourceId:N}";
            var slackMention = SlackMessageBuilder.GetSlackMessage(mention, mention.Decode());
            // A mentioned user is named by Nickname when set, else by the local part of
            // DisplayEmail, and two names are joined with "and".
            Assert.Contains($"ann mentioned Bo and cy in <{objectLink}|Checkout>", slackMention);
            Assert.Contains($"ann mentioned Bo and cy in [Checkout]({objectLink})", TeamsBody(mention)[1].GetProperty("text").GetString());

            // The first version of a team project is reported as created, whatever its action.
            var version = Row(NotificationSourceType.Versions, NotificationAction.Edit,
                new VersionsPayload { CommitNumber = 1, HostUrl = "https://chat.test/" });
            // CommitNumber 1 with the Edit action is still expected to read as "created a team
            // project".
            Assert.Contains("ann created a team project", JsonDocument.Parse(SlackMessageBuilder.GetSlackMessage(version, version.Decode())).RootElement.GetProperty("attachments")[0].GetProperty("pretext").GetString());
            Assert.StartsWith("ann created a team project [Checkout](https://chat.test/ABC123)", TeamsBody(version)[1].GetProperty("text").GetString());
        }
    }
}
