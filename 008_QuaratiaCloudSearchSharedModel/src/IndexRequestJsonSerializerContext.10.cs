using System.Text.Json.Serialization;

namespace Quaratia.Cloud.Search.Shared.Model;

[JsonSerializable(typeof(DiskoUpdateIndexRequest))]
[JsonSerializable(typeof(TextFragment))]
[JsonSerializable(typeof(TextFragment[]))]
[JsonSerializable(typeof(IndexRequest))]
[JsonSerializable(typeof(NodeIndexRequest))]
[JsonSerializable(typeof(PageIndexRequest))]
[JsonSerializable(typeof(FeedbackIndexRequest))]
[JsonSerializable(typeof(PublishNoteIndexRequest))]
[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public partial class IndexRequestJsonSerializerContext : JsonSerializerContext;
