/*
 * Turns a notification into the JSON text of a Teams message. GetMessage picks the builder that
 * matches the payload type and wraps the returned body items in one attachment. GetMsTeamsMessage
 * then serializes the result with System.Text.Json.
 */
using System.Text.Json;
using ValdeRo.Model.NH;
using NotificationManager.MicrosoftTeams.Models;
using Quaratia.Cloud.Mailer.Templates;

namespace NotificationManager.MicrosoftTeams;

public static class MicrosoftTeamsMessageBuilder
{
    public static string GetMsTeamsMessage(NotificationEvent evt, NotificationMessage notificationMessage)
    {
        var message = GetMessage(evt, notificationMessage);
        var result = JsonSerializer.Serialize(message);
        return result;
    }

    private static Message GetMessage(NotificationEvent evt, NotificationMessage notificationMessage)
    {
        List<BodyItemBase> bodyItems;
        // Dispatch uses the runtime payload type, and each cast assumes the message object is the
        // matching NotificationMessage<T>; if it is not, the cast throws InvalidCastException.
        switch (notificationMessage.PayloadObject)
        {
            case DiscussionPayload _:
                bodyItems = DiscussionBuilder.GetItems(evt, (NotificationMessage<DiscussionPayload>)notificationMessage);
                break;
            case ShortcutsPayload _:
                bodyItems = ShortcutBuilder.GetItems(evt, (NotificationMessage<ShortcutsPayload>)notificationMessage);
                break;
            case VersionsPayload _:
                bodyItems = VersionBuilder.GetItems(evt, (NotificationMessage<VersionsPayload>)notificationMessage);
                break;
            case DiskoMentionPayload _:
                bodyItems = DiskoBuilder.GetItems(evt, (NotificationMessage<DiskoMentionPayload>)notificationMessage);
                break;
            case ProjectStatusChangedPayload _:
                bodyItems = ProjectStatusChangedBuilder.GetItems(evt, (NotificationMessage<ProjectStatusChangedPayload>)notificationMessage);
                break;
            default:
                // An unhandled payload type yields null, which the serializer writes as the JSON
                // text "null".
                return null;
        }

        var body = new MessageItemBody(bodyItems);
        var item = new MessageItem() { content = body };
        // The collection initializer calls Add on the existing attachments collection, so Message
        // must create that collection; the card gets exactly one attachment.
        var result = new Message() { attachments = { item } };

        return result;
    }
}
