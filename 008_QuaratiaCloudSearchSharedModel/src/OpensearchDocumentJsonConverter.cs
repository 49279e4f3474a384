/*
 * Deserializes the OpensearchDocument base type into the subclass chosen by the JSON's TargetIndex
 * field. That value is matched case-insensitively against each subclass's IndexName.
 */
using System.Collections.Generic;
using Quaratia.Cloud.Search.Shared.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quaratia.Cloud.Search.Shared;
public class OpensearchDocumentJsonConverter : JsonConverter
{
    private static readonly Dictionary<string, Type> TYPE_MAP = new(StringComparer.OrdinalIgnoreCase)
    {
        [NodeDocument.IndexName] = typeof(NodeDocument),
        [PageDocument.IndexName] = typeof(PageDocument),
        [FeedbackDocument.IndexName] = typeof(FeedbackDocument),
        [PublishNoteDocument.IndexName] = typeof(PublishNoteDocument)
    };

    public override bool CanConvert(Type objectType)
    {
        // Only the exact base type matches, so ToObject on a subclass uses default deserialization
        // and does not recurse into this converter.
        return objectType == typeof(OpensearchDocument);
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        var item = JObject.Load(reader);
        var key = item["TargetIndex"]?.Value<string>();
        // A missing or empty TargetIndex yields null, while an unknown one throws.
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        if (!TYPE_MAP.TryGetValue(key, out var targetType))
        {
            throw new JsonSerializationException($"No type mapping found for index '{key}'.");
        }
        return item.ToObject(targetType, serializer);
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // Writing hands the value to the serializer unchanged.
        serializer.Serialize(writer, value);
    }
}
