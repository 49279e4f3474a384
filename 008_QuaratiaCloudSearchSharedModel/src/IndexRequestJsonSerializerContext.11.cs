using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Quaratia.Cloud.Search.Shared.Model;

/// <summary>
/// Source-generated JSON serializer context for the index request types.
/// </summary>
[JsonSerializable(typeof(DiskoUpdateIndexRequest))]
[JsonSerializable(typeof(TextFragment))]
[JsonSerializable(typeof(TextFragment[]))]
[JsonSerializable(typeof(IndexRequest))]
[JsonSerializable(typeof(NodeIndexRequest))]
[JsonSerializable(typeof(PageIndexRequest))]
[JsonSerializable(typeof(FeedbackIndexRequest))]
[JsonSerializable(typeof(PublishNoteIndexRequest))]
[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class IndexRequestJsonSerializerContext: JsonSerializerContext
{
}
