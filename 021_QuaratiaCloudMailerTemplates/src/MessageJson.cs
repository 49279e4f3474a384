/*
 * Newtonsoft.Json helpers: any object can be serialized with ToJson, and a stored notification
 * event is decoded into a typed NotificationMessage whose payload class is chosen by the event's
 * source type.
 */
using ValdeRo.Model.NH;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Extension methods to cast message from string format to object format
    /// </summary>
    public static class MessageJson
    {
        public static string ToJson(this object msg)
        {
            return JsonConvert.SerializeObject(msg);
        }

        /// <summary>
        /// Prefers MessageShort and falls back to MessageLong only when MessageShort is null, not
        /// when it is empty. Each listed source type maps to one payload type. Any other source
        /// type throws NotImplementedException, and a null message is passed to the deserializer as
        /// is.
        /// </summary>
        public static NotificationMessage Decode(this NotificationEvent evt)
        {
            string message = evt.MessageShort ?? evt.MessageLong;
            switch (evt.SourceTypeId)
            {
                case NotificationSourceType.Discussions:
                    return JsonConvert.DeserializeObject<NotificationMessage<DiscussionPayload>>(message);
                case NotificationSourceType.Versions:
                    return JsonConvert.DeserializeObject<NotificationMessage<VersionsPayload>>(message);
                case NotificationSourceType.Shortcuts:
                    return JsonConvert.DeserializeObject<NotificationMessage<ShortcutsPayload>>(message);
                case NotificationSourceType.DiskoMentions:
                    return JsonConvert.DeserializeObject<NotificationMessage<DiskoMentionPayload>>(message);
                case NotificationSourceType.ProjectStatusChanged:
                    return JsonConvert.DeserializeObject<NotificationMessage<ProjectStatusChangedPayload>>(message);
                case NotificationSourceType.ProjectAssigneeChanged:
                    return JsonConvert.DeserializeObject<NotificationMessage<ProjectAssigneeChangedPayload>>(message);
                default:
                    throw new NotImplementedException("Unrecognized NotificationEvent SourceType");
            }
        }
    }
}
