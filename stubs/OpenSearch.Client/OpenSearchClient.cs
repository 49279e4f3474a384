// Stands in for the client of the OpenSearch.Client package, which is not served here. It sends
// each request as OpenSearch REST JSON to the node of its settings (in this repository the
// loopback index service in stubs/OpenSearch.Server) and reads the answer into the response types.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenSearch.Net;

namespace OpenSearch.Client
{
    public interface IOpenSearchClient
    {
        IndicesNamespace Indices { get; }

        TasksNamespace Tasks { get; }

        Task<IndexResponse> IndexAsync<TDocument>(IndexRequest<TDocument> request, CancellationToken ct = default);

        Task<UpdateResponse<TDocument>> UpdateAsync<TDocument, TPartialDocument>(string id,
            Func<UpdateDescriptor<TDocument, TPartialDocument>, UpdateDescriptor<TDocument, TPartialDocument>> selector, CancellationToken ct = default);

        Task<UpdateByQueryResponse> UpdateByQueryAsync<TDocument>(Func<UpdateByQueryDescriptor<TDocument>, UpdateByQueryDescriptor<TDocument>> selector, CancellationToken ct = default);

        Task<DeleteResponse> DeleteAsync<TDocument>(string id, Func<DeleteDescriptor<TDocument>, DeleteDescriptor<TDocument>> selector = null, CancellationToken ct = default);

        Task<DeleteByQueryResponse> DeleteByQueryAsync<TDocument>(Func<DeleteByQueryDescriptor<TDocument>, DeleteByQueryDescriptor<TDocument>> selector, CancellationToken ct = default);

        Task<ISearchResponse<TDocument>> SearchAsync<TDocument>(Func<SearchDescriptor<TDocument>, ISearchRequest> selector = null, CancellationToken ct = default);

        Task<ISearchResponse<TDocument>> SearchAsync<TDocument>(ISearchRequest request, CancellationToken ct = default);
    }

    public class OpenSearchClient : IOpenSearchClient
    {
        private readonly IConnectionSettingsValues _Settings;

        public OpenSearchClient(IConnectionSettingsValues settings)
        {
            _Settings = settings;
            Indices = new IndicesNamespace(this);
            Tasks = new TasksNamespace(this);
        }

        public OpenSearchClient(Uri uri) : this(new ConnectionSettings(uri))
        {
        }

        public IndicesNamespace Indices { get; }

        public TasksNamespace Tasks { get; }

        public Task<IndexResponse> IndexAsync<TDocument>(IndexRequest<TDocument> request, CancellationToken ct = default) =>
            SendAsync<IndexResponse>(request.Build(), ct);

        public Task<UpdateResponse<TDocument>> UpdateAsync<TDocument, TPartialDocument>(string id,
            Func<UpdateDescriptor<TDocument, TPartialDocument>, UpdateDescriptor<TDocument, TPartialDocument>> selector, CancellationToken ct = default) =>
            SendAsync<UpdateResponse<TDocument>>(selector(new UpdateDescriptor<TDocument, TPartialDocument>(id)).Build(), ct);

        public Task<UpdateByQueryResponse> UpdateByQueryAsync<TDocument>(Func<UpdateByQueryDescriptor<TDocument>, UpdateByQueryDescriptor<TDocument>> selector, CancellationToken ct = default) =>
            SendAsync<UpdateByQueryResponse>(selector(new UpdateByQueryDescriptor<TDocument>()).Build("_update_by_query"), ct);

        public Task<DeleteResponse> DeleteAsync<TDocument>(string id, Func<DeleteDescriptor<TDocument>, DeleteDescriptor<TDocument>> selector = null, CancellationToken ct = default)
        {
            var descriptor = new DeleteDescriptor<TDocument>(id);
            return SendAsync<DeleteResponse>((selector?.Invoke(descriptor) ?? descriptor).Build(), ct);
        }

        public Task<DeleteByQueryResponse> DeleteByQueryAsync<TDocument>(Func<DeleteByQueryDescriptor<TDocument>, DeleteByQueryDescriptor<TDocument>> selector, CancellationToken ct = default) =>
            SendAsync<DeleteByQueryResponse>(selector(new DeleteByQueryDescriptor<TDocument>()).Build("_delete_by_query"), ct);

        public Task<ISearchResponse<TDocument>> SearchAsync<TDocument>(Func<SearchDescriptor<TDocument>, ISearchRequest> selector = null, CancellationToken ct = default)
        {
            var descriptor = new SearchDescriptor<TDocument>();
            return SearchAsync<TDocument>(selector?.Invoke(descriptor) ?? descriptor, ct);
        }

        public async Task<ISearchResponse<TDocument>> SearchAsync<TDocument>(ISearchRequest request, CancellationToken ct = default)
        {
            // Any request other than a SearchDescriptor of this same document type throws an
            // ArgumentException. An object-initializer SearchRequest therefore cannot be sent. The
            // public client accepts every ISearchRequest, including a SearchRequest or a
            // descriptor of another document type.
            if (request is not SearchDescriptor<TDocument> descriptor)
            {
                throw new ArgumentException($"Search request must be a SearchDescriptor<{typeof(TDocument).Name}>", nameof(request));
            }
            return await SendAsync<SearchResponse<TDocument>>(descriptor.Build(), ct);
        }

        internal async Task<TResponse> SendAsync<TResponse>(RequestSpec spec, CancellationToken ct) where TResponse : ResponseBase, new()
        {
            var context = new RenderContext(_Settings);
            var body = spec.Body == null ? null : context.Render(spec.Body)?.ToJsonString(new JsonSerializerOptions { WriteIndented = _Settings.PrettyJson });
            var address = new StringBuilder(_Settings.Node.ToString().TrimEnd('/')).Append('/').Append(spec.Path);
            if (spec.Query is { Count: > 0 })
            {
                address.Append('?').Append(string.Join("&", spec.Query.Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value)}")));
            }
            var call = await _Settings.Connection.RequestAsync(_Settings, spec.Method, new Uri(address.ToString()), body, ct);

            var response = new TResponse { ApiCall = call };
            JsonObject json = null;
            try
            {
                json = string.IsNullOrEmpty(call.ResponseBody) ? null : JsonNode.Parse(call.ResponseBody) as JsonObject;
            }
            catch (JsonException)
            {
            }
            if (json != null)
            {
                response.Json = json;
                if (json["error"] is JsonNode error)
                {
                    response.ServerError = new ServerError
                    {
                        Status = (int?)json["status"] ?? call.HttpStatusCode ?? 0,
                        Type = error is JsonObject ? (string)error["type"] : null,
                        Reason = error is JsonObject ? (string)error["reason"] : error.ToString()
                    };
                }
                if (call.OriginalException == null)
                {
                    response.Read(json, new ResponseReader(_Settings));
                }
            }
            response.DebugInformation = Describe(call, response);
            return response;
        }

        private string Describe(ApiCallDetails call, ResponseBase response)
        {
            var text = new StringBuilder()
                .Append(response.IsValid ? "Valid" : "Invalid").Append(" OpenSearch response built from a ")
                .Append(call.Success ? "successful" : "unsuccessful").Append($" ({call.HttpStatusCode?.ToString() ?? "no status"}) low level call on ")
                .Append(call.HttpMethod).Append(": ").Append(call.Uri);
            if (response.ServerError != null)
            {
                text.Append("\n# ServerError: ").Append(response.ServerError);
            }
            if (call.OriginalException != null)
            {
                text.Append("\n# OriginalException: ").Append(call.OriginalException.Message);
            }
            if (_Settings.DisableDirectStreaming)
            {
                text.Append("\n# Request:\n").Append(call.RequestBody).Append("\n# Response:\n").Append(call.ResponseBody);
            }
            return text.ToString();
        }
    }

    public class IndicesNamespace
    {
        private readonly OpenSearchClient _Client;

        internal IndicesNamespace(OpenSearchClient client)
        {
            _Client = client;
        }

        public Task<PutIndexTemplateResponse> PutTemplateAsync(string name, Func<PutIndexTemplateDescriptor, PutIndexTemplateDescriptor> selector, CancellationToken ct = default) =>
            _Client.SendAsync<PutIndexTemplateResponse>(selector(new PutIndexTemplateDescriptor(name)).Build(), ct);

        public Task<CreateIndexResponse> CreateAsync(string index, Func<CreateIndexDescriptor, CreateIndexDescriptor> selector = null, CancellationToken ct = default)
        {
            var descriptor = new CreateIndexDescriptor(index);
            return _Client.SendAsync<CreateIndexResponse>((selector?.Invoke(descriptor) ?? descriptor).Build(), ct);
        }

        public Task<PutMappingResponse> PutMappingAsync<TDocument>(Func<PutMappingDescriptor<TDocument>, PutMappingDescriptor<TDocument>> selector, CancellationToken ct = default) =>
            _Client.SendAsync<PutMappingResponse>(selector(new PutMappingDescriptor<TDocument>()).Build(), ct);
    }

    public class TasksNamespace
    {
        private readonly OpenSearchClient _Client;

        internal TasksNamespace(OpenSearchClient client)
        {
            _Client = client;
        }

        /// <summary>
        /// The selector is never called and the request carries no query string, so options such as
        /// waiting for completion or a timeout cannot be set. In the public client the selector
        /// configures the get-task request.
        /// </summary>
        public Task<GetTaskResponse> GetTaskAsync(TaskId taskId, Func<object, object> selector = null, CancellationToken ct = default) =>
            _Client.SendAsync<GetTaskResponse>(new RequestSpec(HttpMethod.Get, $"_tasks/{Uri.EscapeDataString(taskId.FullyQualifiedId)}", null), ct);
    }

    /// <summary>Reads documents and hits with the source serializer.</summary>
    internal class ResponseReader
    {
        private readonly IConnectionSettingsValues _Settings;

        public ResponseReader(IConnectionSettingsValues settings)
        {
            _Settings = settings;
        }

        public T Deserialize<T>(JsonNode node)
        {
            if (node == null)
            {
                return default;
            }
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(node.ToJsonString()));
            return _Settings.SourceSerializer.Deserialize<T>(stream);
        }

        public IHit<T> ReadHit<T>(JsonObject hit)
        {
            var innerHits = new Dictionary<string, InnerHitsResult>();
            foreach (var inner in hit["inner_hits"] as JsonObject ?? new JsonObject())
            {
                var hits = (inner.Value?["hits"]?["hits"] as JsonArray ?? []).Select(h => ReadHit<ILazyDocument>((JsonObject)h)).ToList();
                innerHits[inner.Key] = new InnerHitsResult { Hits = new InnerHitsMetadata { Hits = hits } };
            }
            return new Hit<T>
            {
                Index = (string)hit["_index"],
                Id = (string)hit["_id"],
                Score = hit["_score"] is JsonValue score ? (double)score : null,
                Source = typeof(T) == typeof(ILazyDocument)
                    ? (T)(object)new LazyDocument(hit["_source"], this)
                    : Deserialize<T>(hit["_source"]),
                Highlight = (hit["highlight"] as JsonObject ?? new JsonObject())
                    .ToDictionary(h => h.Key, h => (IReadOnlyCollection<string>)(h.Value as JsonArray ?? []).Select(v => (string)v).ToList()),
                MatchedQueries = (hit["matched_queries"] as JsonArray ?? []).Select(v => (string)v).ToList(),
                InnerHits = innerHits,
                Explanation = Explanation.Read(hit["_explanation"]),
                Sorts = (hit["sort"] as JsonArray ?? []).Select(SortValue).ToList(),
                Fields = new FieldValues(hit["fields"] as JsonObject, this)
            };
        }

        private static object SortValue(JsonNode node) => node switch
        {
            null => null,
            JsonValue v when v.TryGetValue<long>(out var l) => l,
            JsonValue v when v.TryGetValue<double>(out var d) => d,
            JsonValue v when v.TryGetValue<string>(out var s) => s,
            _ => node.ToJsonString()
        };

        private class LazyDocument : ILazyDocument
        {
            private readonly JsonNode _Source;
            private readonly ResponseReader _Reader;

            public LazyDocument(JsonNode source, ResponseReader reader)
            {
                _Source = source;
                _Reader = reader;
            }

            public T As<T>() => _Reader.Deserialize<T>(_Source);
        }
    }
}
