namespace Quaratia.Cloud.Search.Shared.Model
{
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.DiskoUpdateIndexRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.TextFragment))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.TextFragment[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.IndexRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.NodeIndexRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.PageIndexRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.FeedbackIndexRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Quaratia.Cloud.Search.Shared.Model.PublishNoteIndexRequest))]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public partial class IndexRequestJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
