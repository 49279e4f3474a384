/*
 * Builds card items for a project event: a header linking the project name, a summary such as "Ann
 * created a team project: [Name](link)", and the escaped message text with large spacing when
 * present.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using NotificationManager.MicrosoftTeams.Models;

namespace NotificationManager.MicrosoftTeams;

public static class ShortcutBuilder
{
    public static List<BodyItemBase> GetItems(NotificationEvent evt, NotificationMessage<ShortcutsPayload> notificationMessage)
    {
        var bodyItems = new List<BodyItemBase>();

        var link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);
        var title = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(evt.ShortcutKey.Name, false);
        var titleLink = $"[{title}]({link})";
        bodyItems.Add(new BodyItemHeader(titleLink));

        string summaryMesage = GetShortcutSummaryMessage(evt, notificationMessage);
        bodyItems.Add(new BodyItemTextBlock(summaryMesage));

        if (!string.IsNullOrEmpty(notificationMessage.Message))
        {
            var contentMessage = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(notificationMessage.Message, false);
            bodyItems.Add(new BodyItemTextBlock(contentMessage) { spacing = "large" });
        }

        return bodyItems;
    }

    private static string GetShortcutSummaryMessage(NotificationEvent evt, NotificationMessage<ShortcutsPayload> notificationMessage)
    {
        var action = notificationMessage.Action;
        // Both nouns start with a consonant, so GetCommentActionText always uses the article "a".
        var noun = ShortcutFunctions.Team(evt.ShortcutKey.Type) ? "team project" : "project";

        var link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);

        var context = evt.ShortcutKey.Name;
        if (context is not null)
        {
            context = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(context, false);
        }
        // No link is passed to GetCommentActionText, so the verb phrase stays plain text and the
        // project link follows the colon. An action it does not handle leaves the phrase empty.
        return $"{notificationMessage.CreatorDisplayName} {MicrosoftTeamsMessageUtils.GetCommentActionText(action, noun)}: [{context}]({link})";
    }
}
