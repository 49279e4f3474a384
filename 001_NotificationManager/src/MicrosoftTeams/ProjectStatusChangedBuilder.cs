/*
 * Builds card items for a project status change: a header linking the project name, then a
 * sentence saying who changed the status from the old name to the new one.
 */
using ValdeRo.Model.NH;
using Quaratia.Cloud.Mailer.Templates;
using NotificationManager.MicrosoftTeams.Models;

namespace NotificationManager.MicrosoftTeams;

public static class ProjectStatusChangedBuilder
{
    public static List<BodyItemBase> GetItems(
        NotificationEvent evt, NotificationMessage<ProjectStatusChangedPayload> notificationMessage)
    {
        var bodyItems = new List<BodyItemBase>();

        // ShortcutKey is dereferenced without a null check here and in the summary, so this
        // builder needs an event with a shortcut.
        var link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);
        var title = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(evt.ShortcutKey.Name, false);
        var titleLink = $"[{title}]({link})";
        bodyItems.Add(new BodyItemHeader(titleLink));

        string summary = GetProjectStatusSummaryMessage(evt, notificationMessage);
        bodyItems.Add(new BodyItemTextBlock(summary));

        return bodyItems;
    }

    private static string GetProjectStatusSummaryMessage(
        NotificationEvent evt, NotificationMessage<ProjectStatusChangedPayload> notificationMessage)
    {
        var context = evt.ShortcutKey.Name;
        if (context is not null)
        {
            context = MicrosoftTeamsMessageUtils.ReplaceSpecialChars(context, false);
        }

        var link = LinkUtility.GenShortcutLink(evt.ShortcutKey, notificationMessage.Payload);

        // Status names are wrapped in ** and not escaped, so they render bold: "from **Open** to
        // **Done**".
        var oldStatus = "**" + notificationMessage.Payload.OldStatus.Name + "**";
        var newStatus = "**" + notificationMessage.Payload.NewStatus.Name + "**";

        return $"{notificationMessage.CreatorDisplayName} changed status of [{context}]({link}) from {oldStatus} to {newStatus}";
    }
}
