/*
 * Builds card items for a mention notification: a project-name header, a sentence saying who
 * mentioned whom with a link to where it happened, and the escaped message text set apart with
 * large spacing when present. GetItems adds the header, calls GetDiskoSummaryMessage, then adds
 * the content.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using NotificationManager.MicrosoftTeams.Models;

namespace NotificationManager.MicrosoftTeams;

public static class DiskoBuilder
{
    public static List<BodyItemBase> GetItems(NotificationEvent evt, NotificationMessage<DiskoMentionPayload> notificationMessage)
    {
        var bodyItems = new List<BodyItemBase>();

        bodyItems.Add(new BodyItemHeader(MicrosoftTeamsMessageUtils.ReplaceSpecialChars(evt.ShortcutKey?.Name, false)));
        string summaryMessage = GetDiskoSummaryMessage(evt, notificationMessage);
        bodyItems.Add(new BodyItemTextBlock(summaryMessage));

        var contentMessage = notificationMessage.Message;
        if (!string.IsNullOrEmpty(contentMessage))
        {
            contentMessage = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(contentMessage, false);
            bodyItems.Add(new BodyItemTextBlock(contentMessage) { spacing = "large" });
        }

        return bodyItems;
    }

    private static string GetDiskoSummaryMessage(NotificationEvent evt, NotificationMessage<DiskoMentionPayload> notificationMessage)
    {
        // At most one id is filled from SourceId: the comment id for Comment mentions, the
        // discussion id for Issue mentions, and neither for other types.
        var commentId = notificationMessage.Payload.MentionType == DiskoMentionType.Comment ? evt.SourceId.ToString() : string.Empty;
        var discussionId = notificationMessage.Payload.MentionType == DiskoMentionType.Issue ? evt.SourceId.ToString() : string.Empty;
        bool _noShortcut = evt.ShortcutKey is null;
        var context = evt.ShortcutKey?.Name;
        var link = _noShortcut ? "#" : LinkUtility.GenDiskoLink(
            evt.ShortcutKey, notificationMessage.Payload, discussionId, commentId);
        if (context is not null)
        {
            context = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(context, false);
        }

        var action = MicrosoftTeamsMessageUtils.GetMentionActionText(notificationMessage.Action, notificationMessage.Payload.MentionedUsers);
        // For example "Ann mentioned Bo and Cy in [Site](link)". Without a shortcut the label is
        // empty and the link is "#".
        return $"{notificationMessage.CreatorDisplayName} {action} in [{context}]({link})";
    }
}
