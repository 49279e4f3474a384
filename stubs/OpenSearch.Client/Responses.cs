// Stands in for the responses of the OpenSearch.Client package, which is not served here. Each is
// read from the JSON the node answered; IsValid is true for a 2xx answer.
using System.Text.Json.Nodes;
using OpenSearch.Net;

namespace OpenSearch.Client
{
    public abstract class ResponseBase
    {
        internal JsonObject Json;

        public IApiCallDetails ApiCall { get; internal set; }

        public bool IsValid => ApiCall?.Success == true;

        public Exception OriginalException => ApiCall?.OriginalException;

        public ServerError ServerError { get; internal set; }

        public string DebugInformation { get; internal set; }

        internal virtual void Read(JsonObject json, ResponseReader reader)
        {
        }
    }

    public class ServerError
    {
        public int Status { get; internal set; }

        public string Type { get; internal set; }

        public string Reason { get; internal set; }

        public override string ToString() => $"{Status} {Type}: {Reason}";
    }

    public abstract class WriteResponseBase : ResponseBase
    {
        public Result Result { get; internal set; }

        public string Id { get; internal set; }

        public string Index { get; internal set; }

        public long Version { get; internal set; }

        internal override void Read(JsonObject json, ResponseReader reader)
        {
            Result = (string)json["result"] switch
            {
                "created" => Result.Created,
                "updated" => Result.Updated,
                "deleted" => Result.Deleted,
                "not_found" => Result.NotFound,
                "noop" => Result.NoOp,
                _ => Result.Error
            };
            Id = (string)json["_id"];
            Index = (string)json["_index"];
            Version = (long?)json["_version"] ?? 0;
        }
    }

    public class IndexResponse : WriteResponseBase
    {
    }

    public class UpdateResponse<TDocument> : WriteResponseBase
    {
    }

    public class DeleteResponse : WriteResponseBase
    {
    }

    /// <summary>One document the by-query request could not change; the callers only count them.</summary>
    public class BulkIndexByScrollFailure
    {
    }

    public abstract class ByQueryResponseBase : ResponseBase
    {
        public long Total { get; internal set; }

        public long Noops { get; internal set; }

        public IReadOnlyCollection<BulkIndexByScrollFailure> Failures { get; internal set; } = [];

        public TaskId Task { get; internal set; }

        internal override void Read(JsonObject json, ResponseReader reader)
        {
            Total = (long?)json["total"] ?? 0;
            Noops = (long?)json["noops"] ?? 0;
            // Each failure entry becomes an empty object, so only the count of failures survives.
            // The real client's failure carries the failing document's id, index, status and
            // cause.
            Failures = (json["failures"] as JsonArray ?? []).Select(_ => new BulkIndexByScrollFailure()).ToList();
            Task = (string)json["task"];
        }
    }

    public class UpdateByQueryResponse : ByQueryResponseBase
    {
        public long Updated { get; internal set; }

        internal override void Read(JsonObject json, ResponseReader reader)
        {
            base.Read(json, reader);
            Updated = (long?)json["updated"] ?? 0;
        }
    }

    public class DeleteByQueryResponse : ByQueryResponseBase
    {
        public long Deleted { get; internal set; }

        internal override void Read(JsonObject json, ResponseReader reader)
        {
            base.Read(json, reader);
            Deleted = (long?)json["deleted"] ?? 0;
        }
    }

    /// <summary>
    /// This reads nothing from the body, so only the ResponseBase members carry data. The real
    /// response also reports whether the request was acknowledged.
    /// </summary>
    public class PutIndexTemplateResponse : ResponseBase
    {
    }

    public class CreateIndexResponse : ResponseBase
    {
    }

    public class PutMappingResponse : ResponseBase
    {
    }

    public class TaskStatus
    {
        public long Deleted { get; internal set; }
    }

    public class TaskInfo
    {
        public TaskStatus Status { get; internal set; }
    }

    public class GetTaskResponse : ResponseBase
    {
        public bool Completed { get; internal set; }

        public TaskInfo Task { get; internal set; }

        internal override void Read(JsonObject json, ResponseReader reader)
        {
            Completed = (bool?)json["completed"] ?? false;
            // Only the deleted count of the task status is read; the real TaskInfo also carries
            // the task's other status counts and details.
            Task = new TaskInfo { Status = new TaskStatus { Deleted = (long?)json["task"]?["status"]?["deleted"] ?? 0 } };
        }
    }

    public interface ILazyDocument
    {
        T As<T>();
    }

    /// <summary>Values of a hit's requested fields, each an array as the node returns it.</summary>
    public class FieldValues
    {
        private readonly JsonObject _Fields;
        private readonly ResponseReader _Reader;

        internal FieldValues(JsonObject fields, ResponseReader reader)
        {
            _Fields = fields ?? new JsonObject();
            _Reader = reader;
        }

        public TValue Value<TValue>(string field)
        {
            var node = _Fields[field];
            if (node is JsonArray array)
            {
                node = array.Count == 0 ? null : array[0];
            }
            return node == null ? default : _Reader.Deserialize<TValue>(node);
        }
    }

    public class Explanation
    {
        public string Description { get; internal set; }

        public float Value { get; internal set; }

        public IReadOnlyCollection<Explanation> Details { get; internal set; } = [];

        internal static Explanation Read(JsonNode node) => node == null ? null : new Explanation
        {
            Description = (string)node["description"],
            Value = (float?)node["value"] ?? 0,
            Details = (node["details"] as JsonArray ?? []).Select(Read).ToList()
        };
    }

    public interface IHit<out TDocument>
    {
        string Index { get; }

        string Id { get; }

        double? Score { get; }

        TDocument Source { get; }

        IReadOnlyDictionary<string, IReadOnlyCollection<string>> Highlight { get; }

        IReadOnlyCollection<string> MatchedQueries { get; }

        IReadOnlyDictionary<string, InnerHitsResult> InnerHits { get; }

        Explanation Explanation { get; }

        IReadOnlyCollection<object> Sorts { get; }

        FieldValues Fields { get; }
    }

    public class Hit<TDocument> : IHit<TDocument>
    {
        public string Index { get; internal set; }
        public string Id { get; internal set; }
        public double? Score { get; internal set; }
        public TDocument Source { get; internal set; }
        public IReadOnlyDictionary<string, IReadOnlyCollection<string>> Highlight { get; internal set; }
        public IReadOnlyCollection<string> MatchedQueries { get; internal set; }
        public IReadOnlyDictionary<string, InnerHitsResult> InnerHits { get; internal set; }
        public Explanation Explanation { get; internal set; }
        public IReadOnlyCollection<object> Sorts { get; internal set; }
        public FieldValues Fields { get; internal set; }
    }

    public class InnerHitsMetadata
    {
        public List<IHit<ILazyDocument>> Hits { get; internal set; } = [];
    }

    public class InnerHitsResult
    {
        public InnerHitsMetadata Hits { get; internal set; }
    }

    public interface ISearchResponse<out TDocument>
    {
        bool IsValid { get; }

        string DebugInformation { get; }

        Exception OriginalException { get; }

        IApiCallDetails ApiCall { get; }

        long Total { get; }

        IReadOnlyCollection<IHit<TDocument>> Hits { get; }

        IReadOnlyCollection<TDocument> Documents { get; }
    }

    public class SearchResponse<TDocument> : ResponseBase, ISearchResponse<TDocument>
    {
        public long Total { get; internal set; } = -1;

        public IReadOnlyCollection<IHit<TDocument>> Hits { get; internal set; } = [];

        public IReadOnlyCollection<TDocument> Documents => Hits.Select(h => h.Source).ToList();

        internal override void Read(JsonObject json, ResponseReader reader)
        {
            var hits = json["hits"];
            Total = (long?)hits?["total"]?["value"] ?? -1;
            Hits = (hits?["hits"] as JsonArray ?? []).Select(h => reader.ReadHit<TDocument>((JsonObject)h)).ToList();
        }
    }
}
