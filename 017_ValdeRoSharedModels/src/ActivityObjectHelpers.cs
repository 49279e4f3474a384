/*
 * Converts activity payloads to and from JSON with Newtonsoft.Json: ToJson writes an EventItem,
 * and Decode rebuilds the concrete subclass from an ActivityEvent's EventData, chosen by its Type.
 */
using ValdeRo.Model.NH;
using Newtonsoft.Json;
using System;

namespace ValdeRo.Shared.Models
{
    public static class ActivityObjectHelpers
    {
        public static string ToJson(this EventItem eventItem)
        {
            return JsonConvert.SerializeObject(eventItem);
        }

        public static EventItem Decode(this ActivityEvent actEvent)
        {
            // The stored JSON names no type by default, so the class comes from Type; an EventType
            // without an arm here throws NotImplementedException.
            return actEvent.Type switch
            {
                ActivityEvent.EventType.Discussions => JsonConvert.DeserializeObject<DiscussionsItem>(actEvent.EventData),
                ActivityEvent.EventType.Workspace => JsonConvert.DeserializeObject<WorkspaceItem>(actEvent.EventData),
                ActivityEvent.EventType.Shortcut => JsonConvert.DeserializeObject<ShortcutItem>(actEvent.EventData),
                ActivityEvent.EventType.Folder => JsonConvert.DeserializeObject<FolderItem>(actEvent.EventData),
                ActivityEvent.EventType.DiskoMention => JsonConvert.DeserializeObject<DiskoMentionItem>(actEvent.EventData),
                _ => throw new NotImplementedException("Unrecognized SourceType")
            };
        }
    }
}
