/*
 * Builds the body of a Teams card for a discussion notification. The card has a project-name
 * header, a one-line summary with links, the message text and image elements for attached images.
 * GetItems drives the flow. It calls GetDiscussionSummaryMessage for the summary and
 * GetMainMessageItems for the text, and both use GetItemsForMessageWithNewLines to turn multi-line
 * text into escaped text blocks. Page names, project names and message lines pass through
 * ReplaceSpecialChars before they are put into Markdown.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using NotificationManager.MicrosoftTeams.Models;

namespace NotificationManager.MicrosoftTeams;

public static class DiscussionBuilder
{
    public static List<BodyItemBase> GetItems(NotificationEvent evt, NotificationMessage<DiscussionPayload> notificationMessage)
    {
        var bodyItems = new List<BodyItemBase>();

        // With no shortcut key the name is null, and ReplaceSpecialChars returns null for it, so
        // the header text is null.
        bodyItems.Add(new BodyItemHeader(MicrosoftTeamsMessageUtils.ReplaceSpecialChars(evt.ShortcutKey?.Name, false)));
        string summaryMesage = GetDiscussionSummaryMessage(evt, notificationMessage);
        bodyItems.Add(new BodyItemTextBlock(summaryMesage));

        List<BodyItemBase> mainMessageItems = GetMainMessageItems(notificationMessage);
        if (mainMessageItems is not null)
        {
            bodyItems.AddRange(mainMessageItems);
        }

        // Images are never attached for deletes, and a null Images list also ends the method here
        // with only the text items.
        var noAttachment = notificationMessage.Action == NotificationAction.Delete;
        var imagesPresent = !noAttachment && notificationMessage.Payload.Images is not null;

        if (!imagesPresent)
        {
            return bodyItems;
        }

        foreach (var image in notificationMessage.Payload.Images)
        {
            // Payload names point at thumbnails, and removing the suffix links the full-size
            // image: "pic_thumbnail.png" becomes "pic.png". The token is then computed from this
            // full-size name, not from the thumbnail name.
            var originalImageName = image.Replace("_thumbnail.", ".");
            var imageLink = $"{LinkUtility.GetHostUrl(notificationMessage.PayloadObject, true)}gss/{originalImageName}?token={MicrosoftTeamsMessageUtils.GenerateToken(originalImageName)}";
            bodyItems.Add(new BodyItemImage(imageLink));
        }

        return bodyItems;
    }

    private static List<BodyItemBase> GetMainMessageItems(NotificationMessage<DiscussionPayload> notificationMessage)
    {
        var mainMessageItems = new List<BodyItemBase>();

        // An edit shows "From" old text "to" new text only when the previous text is known. An
        // edit without it falls through to the last branch and shows just the current text.
        if (notificationMessage.Action == NotificationAction.Edit && notificationMessage.Payload.PreviousMessage != null)
        {
            mainMessageItems.Add(new BodyItemTextBlock("From"));
            List<BodyItemTextBlock> previousMessageItems = GetItemsForMessageWithNewLines(notificationMessage.Payload.PreviousMessage);
            mainMessageItems.AddRange(previousMessageItems);

            mainMessageItems.Add(new BodyItemTextBlock("to") { spacing = "large" });
            List<BodyItemTextBlock> currentMessageItems = GetItemsForMessageWithNewLines(notificationMessage.Message);
            mainMessageItems.AddRange(currentMessageItems);
        }
        else if (notificationMessage.Action == NotificationAction.Delete)
        {
            // A delete shows the previous text, and when that is null or empty only this heading
            // line is added.
            mainMessageItems.Add(new BodyItemTextBlock($"Following text was deleted:"));
            List<BodyItemTextBlock> deletedMessageItems = GetItemsForMessageWithNewLines(notificationMessage.Payload.PreviousMessage);
            mainMessageItems.AddRange(deletedMessageItems);
        }
        else
        {
            List<BodyItemTextBlock> currentMessageItems = GetItemsForMessageWithNewLines(notificationMessage.Message);
            mainMessageItems.AddRange(currentMessageItems);
        }

        return mainMessageItems;
    }

    private static List<BodyItemTextBlock> GetItemsForMessageWithNewLines(string messageWithNewLines)
    {
        var listItems = new List<BodyItemTextBlock>();
        if (!string.IsNullOrEmpty(messageWithNewLines))
        {
            // The two-character separators come first, so a CR/LF pair splits only once. Empty
            // entries are dropped, so "a\r\n\r\nb" yields two blocks, "a" and "b".
            var paragraphs = messageWithNewLines.Split(new[] { "\n\r", "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            for (int paragraphIndex = 0; paragraphIndex < paragraphs.Length; paragraphIndex++)
            {
                if (paragraphIndex == 0)
                {
                    listItems.Add(new BodyItemTextBlock(MicrosoftTeamsMessageUtils.ReplaceSpecialChars(paragraphs[paragraphIndex], false)));
                }
                else
                {
                    // Only the first line keeps the default spacing; later lines get no spacing so
                    // the paragraph lines sit together.
                    listItems.Add(new BodyItemTextBlock(MicrosoftTeamsMessageUtils.ReplaceSpecialChars(paragraphs[paragraphIndex], false)) { spacing = "none" });
                }
            }
        }

        return listItems;
    }

    private static string GetDiscussionSummaryMessage(
        NotificationEvent evt, NotificationMessage<DiscussionPayload> notificationMessage)
    {
        var action = notificationMessage.Action;
        bool _noShortcut = evt.ShortcutKey is null;
        bool _expo = (!_noShortcut) && ShortcutFunctions.Expo(evt.ShortcutKey.Type);
        bool _online = (!_noShortcut) && ShortcutFunctions.Online(evt.ShortcutKey.Type);
        // The flag is true for Issue discussions. In that case the noun is "comment", the link
        // type is "issue", the thread id is empty, the page label is the project name and no
        // description is added. Otherwise the noun is "reply", the thread id is SourceId and the
        // issue description is appended.
        bool _comment = notificationMessage.Payload.DiscussionType == DiscussionType.Issue;
        string _linkType = _comment ? "issue" : "comment";
        string _threadId = _comment ? "" : evt.SourceId.ToString();
        string username = notificationMessage.CreatorDisplayName;

        string _actionNoun = _comment ? "comment" : "reply";

        string pageId;
        // For other discussions an expo shortcut is addressed by PageId, and any other by
        // PageFileName, falling back to PageName.
        if (_comment)
        {
            pageId = (evt.ShortcutKey?.Name);
        }
        else if (!_expo)
        {
            pageId = notificationMessage.Payload.PageFileName ?? notificationMessage.Payload.PageName;
        }
        else
        {
            pageId = notificationMessage.Payload.PageId;
        }
        string safePageId = pageId;
        // Without a shortcut both links are "#". This page link has no type, code or thread id,
        // while bodyLink targets the specific item.
        string link = _noShortcut ? "#" : LinkUtility.GenDiscussionLink(
            evt.ShortcutKey, notificationMessage.Payload, pageId, "", "", "");
        var bodyLink = _noShortcut ? "#" : LinkUtility.GenDiscussionLink(
            evt.ShortcutKey, notificationMessage.Payload, pageId, _linkType, notificationMessage.Payload.IssueCode, _threadId);
        var _issueOrReplyDescription = _comment ? "" : notificationMessage.Payload.IssueDescription;

        if (!string.IsNullOrEmpty(pageId))
        {
            safePageId = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(pageId, false);
        }

        var text = $"{username} {MicrosoftTeamsMessageUtils.GetCommentActionText(action, _actionNoun, bodyLink)}";

        if (!string.IsNullOrEmpty(safePageId))
        {
            text += _online ? " in" : " on the page";
        }

        // The page link is appended even when the label is empty, which gives "[](link)".
        text += $" [{safePageId}]({link})";

        if (!string.IsNullOrEmpty(_issueOrReplyDescription))
        {
            List<BodyItemTextBlock> listDesc = GetItemsForMessageWithNewLines(_issueOrReplyDescription);
            // Only the first, already escaped line of the description is kept, with "..." when
            // more lines exist: "Why?\nMore" becomes "Why?...".
            string shortenEllipsis = listDesc.Count() > 1 ? "..." : "";
            _issueOrReplyDescription = listDesc.First().text + shortenEllipsis;
            // For a delete the description becomes a link to the removed item; otherwise it is
            // quoted after "under".
            if (action == NotificationAction.Delete)
            {
                text += $" [{_issueOrReplyDescription}]({bodyLink})";
            }
            else
            {
                text += $" under \"{_issueOrReplyDescription}\"";
            }
        }
        return text;
    }
}
