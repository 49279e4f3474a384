/*
 * Tests the rich text comment helpers on one sample document, built in memory and serialized to
 * JSON. It holds a quoted block, a paragraph with text, a mention and an emoji, and a paragraph
 * with a mention and a link card. Most helpers under test are string extensions that take that
 * JSON, so each check also exercises parsing. Further tests cover relabelling mentions of deleted
 * users, trimming blank paragraphs, and turning plain text into a one-paragraph document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Shared.Models;
using Xunit;

namespace ValdeRoSharedModels.Tests
{
    public class RichTextTests
    {
        /// <summary>
        /// New ids each run. The tests compare against these fields, never against fixed values.
        /// </summary>
        private static readonly Guid _Ann = Guid.NewGuid();
        private static readonly Guid _Bob = Guid.NewGuid();

        /// <summary>
        /// An empty content array is stored as null, so leaf nodes carry no child list.
        /// </summary>
        private static RichTextNode Node(string type, string text = null, Dictionary<string, string> attrs = null, params RichTextNode[] content)
        {
            return new RichTextNode { type = type, text = text, attrs = attrs, content = content.Length == 0 ? null : content.ToList() };
        }

        private static RichText Doc(params RichTextNode[] paragraphs)
        {
            return new RichText { type = "doc", content = paragraphs.ToList() };
        }

        private static string Comment()
        {
            var doc = Doc(
                Node("quotedText", attrs: new() { ["text"] = "earlier words" }),
                Node("paragraph", content: [
                    Node("text", "Hi "),
                    Node("mention", attrs: new() { ["id"] = _Ann.ToString(), ["label"] = "@Ann" }),
                    Node("emoji", attrs: new() { ["native"] = "👋" })]),
                Node("paragraph", content: [
                    Node("mention", attrs: new() { ["id"] = _Bob.ToString(), ["label"] = "@Bob" }),
                    Node("inlineCard", attrs: new() { ["url"] = "https://example.test/p" })]));
            // Returned as JSON because most helpers under test take the serialized string.
            return JsonConvert.SerializeObject(new RichTextComment { Content = doc });
        }

        [Fact]
        public void CommentFlattensToTextWithMentionsEmojiAndLinks()
        {
            var comment = JsonConvert.DeserializeObject<RichTextComment>(Comment());
            var nl = Environment.NewLine;
            // Each paragraph starts with a newline and the quoted block adds no text. Mentions
            // print their label, emoji their native character and link cards their url.
            Assert.Equal($"{nl}Hi @Ann👋{nl}@Bobhttps://example.test/p", comment.Stringify());
            Assert.Equal("earlier words", Comment().GetQuotedText());
            // Ids come back in document order: _Ann, then _Bob.
            Assert.Equal(new[] { _Ann, _Bob }, Comment().GetMentionedUsersIds());
            // Input that is not rich text gives empty results rather than exceptions.
            Assert.Equal("", "plain words".GetCleanTextFromRichString());
            Assert.Empty("plain words".GetMentionedUsersIds());
            // Malformed JSON, such as a lone brace, gives an empty string.
            Assert.Equal("", "{".GetQuotedText());
        }

        [Fact]
        public void DeletedUsersAreRelabelledButKeepTheirIds()
        {
            var original = Comment();
            // When no mentioned user is in the deleted list, the very same string instance comes
            // back, not an equal copy.
            Assert.Same(original, original.ReplaceDeletedUsersMentions([Guid.NewGuid()]));

            var revised = original.ReplaceDeletedUsersMentions([_Bob]);
            var mentions = JsonConvert.DeserializeObject<RichTextComment>(revised).Flatten().Where(n => n.type == "mention").ToList();
            // Only _Bob's label becomes DELETED. Both ids stay in place, as the next check shows.
            Assert.Equal(new[] { "@Ann", "DELETED" }, mentions.Select(n => n.attrs["label"]));
            Assert.Equal(new[] { _Ann, _Bob }, revised.GetMentionedUsersIds());
        }

        [Fact]
        public void TrimDropsBlankParagraphsAndOuterSpaces()
        {
            var doc = Doc(
                Node("paragraph"),
                Node("paragraph", content: [Node("text", "   ")]),
                Node("paragraph", content: [Node("text", "  first ")]),
                Node("paragraph", content: [Node("text", " last  "), Node("text", "  ")]),
                Node("paragraph"));
            // The empty and whitespace-only paragraphs are dropped, leaving 2. The expected values
            // show which spaces go: "  first " loses its leading spaces, " last  " stays as it
            // was, and the final "  " becomes " ".
            doc.Trim();
            Assert.Equal(new[] { "first ", " last  ", " " }, doc.Flatten().Where(n => n.type == "text").Select(n => n.text));
            Assert.Equal(2, doc.content.Count);
        }

        [Fact]
        public void PlainTextBecomesOneParagraphAndParsesBack()
        {
            var json = "two\nlines".GetRichTextString();
            // The serialized document leaves null members out entirely.
            Assert.DoesNotContain("null", json);
            Assert.True(RichTextExtensions.TryParse(json, out var richText));
            // The newline inside the text is kept as it is, after the paragraph's leading newline.
            Assert.Equal(Environment.NewLine + "two\nlines", richText.Stringify());
            Assert.False(RichTextExtensions.TryParse("", out _));
            // Empty input and the JSON literal null both fail to parse.
            Assert.False(RichTextExtensions.TryParse("null", out _));
        }
    }
}
