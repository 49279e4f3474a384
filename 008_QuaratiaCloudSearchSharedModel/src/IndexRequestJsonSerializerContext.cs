using Quaratia.Cloud.Search.Shared.Model;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Quaratia.Cloud.Search.Shared.Model
{
    [JsonSourceGenerationOptions(WriteIndented =false,DefaultIgnoreCondition =JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(DiskoUpdateIndexRequest))]
    [JsonSerializable(typeof(TextFragment))]
    [JsonSerializable(typeof(TextFragment[]))]
    [JsonSerializable(typeof(IndexRequest))]
    [JsonSerializable(typeof(NodeIndexRequest))]
    [JsonSerializable(typeof(PageIndexRequest))]
    [JsonSerializable(typeof(FeedbackIndexRequest))]
    [JsonSerializable(typeof(PublishNoteIndexRequest))]
    public partial class IndexRequestJsonSerializerContext : JsonSerializerContext
    {
    }
}
