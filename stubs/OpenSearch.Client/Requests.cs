// Stands in for the document and search requests of the OpenSearch.Client package, which is not
// served here: index, scripted update with upsert, update/delete by query, delete and search,
// each knowing its HTTP method, path, query string and JSON body of the OpenSearch REST API.
using System.Linq.Expressions;

namespace OpenSearch.Client
{
    internal sealed record RequestSpec(HttpMethod Method, string Path, object Body, Dictionary<string, string> Query = null);

    public interface IRequest
    {
    }

    public interface ISearchRequest : IRequest
    {
    }

    public interface IScript
    {
    }

    public interface ISourceFilter
    {
    }

    public class IndexRequest<TDocument> : IRequest
    {
        public IndexRequest(string index, string id)
        {
            Index = index;
            Id = id;
        }

        public string Index { get; }

        public string Id { get; }

        public TDocument Document { get; set; }

        internal RequestSpec Build() => new(HttpMethod.Put, $"{Uri.EscapeDataString(Index)}/_doc/{Uri.EscapeDataString(Id)}", new SourceValue(Document));
    }

    public class ScriptDescriptor
    {
        public InlineScriptDescriptor Source(string source) => new InlineScriptDescriptor().Source(source);
    }

    public class InlineScriptDescriptor : Descriptor, IScript
    {
        public InlineScriptDescriptor Source(string source)
        {
            Body["source"] = source;
            Body["lang"] = "painless";
            return this;
        }

        /// <summary>Parameter values are written by the source serializer; nulls are kept.</summary>
        public InlineScriptDescriptor Params(IDictionary<string, object> parameters)
        {
            Body["params"] = parameters?.ToDictionary(p => p.Key, p => (object)new SourceValue(p.Value));
            return this;
        }

        public InlineScriptDescriptor Params(Func<FluentDictionary<string, object>, FluentDictionary<string, object>> parameters) =>
            Params(parameters(new FluentDictionary<string, object>()));
    }

    public class UpdateDescriptor<TDocument, TPartialDocument> : Descriptor, IRequest
    {
        private readonly string _Id;
        private Indices _Index;
        private int? _RetryOnConflict;

        public UpdateDescriptor(string id)
        {
            _Id = id;
        }

        public UpdateDescriptor<TDocument, TPartialDocument> Index(Indices index)
        {
            _Index = index;
            return this;
        }

        public UpdateDescriptor<TDocument, TPartialDocument> Upsert(TDocument document)
        {
            Body["upsert"] = new SourceValue(document);
            return this;
        }

        public UpdateDescriptor<TDocument, TPartialDocument> ScriptedUpsert(bool scripted = true)
        {
            Body["scripted_upsert"] = scripted;
            return this;
        }

        public UpdateDescriptor<TDocument, TPartialDocument> RetryOnConflict(int? retries)
        {
            _RetryOnConflict = retries;
            return this;
        }

        public UpdateDescriptor<TDocument, TPartialDocument> Script(Func<ScriptDescriptor, IScript> script)
        {
            Body["script"] = script(new ScriptDescriptor());
            return this;
        }

        internal RequestSpec Build() => new(HttpMethod.Post, $"{_Index ?? typeof(TDocument).Name.ToLowerInvariant()}/_update/{Uri.EscapeDataString(_Id)}", Body,
            _RetryOnConflict.HasValue ? new() { ["retry_on_conflict"] = _RetryOnConflict.Value.ToString() } : null);
    }

    public class DeleteDescriptor<TDocument> : IRequest
    {
        private readonly string _Id;
        private Indices _Index;

        public DeleteDescriptor(string id)
        {
            _Id = id;
        }

        public DeleteDescriptor<TDocument> Index(Indices index)
        {
            _Index = index;
            return this;
        }

        internal RequestSpec Build() => new(HttpMethod.Delete, $"{_Index ?? typeof(TDocument).Name.ToLowerInvariant()}/_doc/{Uri.EscapeDataString(_Id)}", null);
    }

    public abstract class ByQueryDescriptorBase<TSelf, TDocument> : Descriptor, IRequest where TSelf : ByQueryDescriptorBase<TSelf, TDocument>
    {
        protected Indices _Index;
        protected readonly Dictionary<string, string> _QueryString = new();

        public TSelf Index(Indices index)
        {
            _Index = index;
            return (TSelf)this;
        }

        public TSelf Query(Func<QueryContainerDescriptor<TDocument>, QueryContainer> query)
        {
            Body["query"] = query(new QueryContainerDescriptor<TDocument>());
            return (TSelf)this;
        }

        public TSelf Conflicts(Conflicts conflicts)
        {
            _QueryString["conflicts"] = conflicts.ToString().ToLowerInvariant();
            return (TSelf)this;
        }

        public TSelf WaitForCompletion(bool wait = true)
        {
            _QueryString["wait_for_completion"] = wait ? "true" : "false";
            return (TSelf)this;
        }

        internal RequestSpec Build(string endpoint) => new(HttpMethod.Post, $"{_Index ?? typeof(TDocument).Name.ToLowerInvariant()}/{endpoint}", Body, _QueryString);
    }

    public class UpdateByQueryDescriptor<TDocument> : ByQueryDescriptorBase<UpdateByQueryDescriptor<TDocument>, TDocument>
    {
        public UpdateByQueryDescriptor<TDocument> Script(Func<ScriptDescriptor, IScript> script)
        {
            Body["script"] = script(new ScriptDescriptor());
            return this;
        }
    }

    public class DeleteByQueryDescriptor<TDocument> : ByQueryDescriptorBase<DeleteByQueryDescriptor<TDocument>, TDocument>
    {
    }

    public class SortDescriptor<T> : Descriptor, IPromise<IList<ISort>>
    {
        private readonly List<object> _Sorts = new();

        internal override object Tree => _Sorts;

        private SortDescriptor<T> Add(object field, SortOrder order)
        {
            _Sorts.Add(new FieldKeyed(field as Field ?? new Field((string)field), new Dictionary<string, object> { ["order"] = order == SortOrder.Ascending ? "asc" : "desc" }));
            return this;
        }

        /// <summary>
        /// The field argument is ignored, so every call sorts on "_score" ascending. In the real
        /// client, SortSpecialField.DocumentIndexOrder sorts on "_doc".
        /// </summary>
        public SortDescriptor<T> Ascending(SortSpecialField field) => Add("_score", SortOrder.Ascending);

        /// <summary>
        /// As with Ascending, the field argument is ignored and the sort is always on "_score",
        /// here descending, whereas the real client would use "_doc" for DocumentIndexOrder.
        /// </summary>
        public SortDescriptor<T> Descending(SortSpecialField field) => Add("_score", SortOrder.Descending);

        public SortDescriptor<T> Ascending(Expression<Func<T, object>> field) => Add(new Field(field), SortOrder.Ascending);

        public SortDescriptor<T> Descending(Expression<Func<T, object>> field) => Add(new Field(field), SortOrder.Descending);

        public SortDescriptor<T> Field(Field field, SortOrder order) => Add(field, order);
    }

    public class SourceFilterDescriptor<T> : Descriptor, ISourceFilter
    {
        public SourceFilterDescriptor<T> Includes(Func<FieldsDescriptor<T>, FieldsDescriptor<T>> fields)
        {
            Body["includes"] = fields(new FieldsDescriptor<T>());
            return this;
        }

        public SourceFilterDescriptor<T> Excludes(Func<FieldsDescriptor<T>, FieldsDescriptor<T>> fields)
        {
            Body["excludes"] = fields(new FieldsDescriptor<T>());
            return this;
        }
    }

    public static class FieldsDescriptorExtensions
    {
        public static FieldsDescriptor<T> Fields<T>(this FieldsDescriptor<T> descriptor, params string[] fields)
        {
            foreach (var field in fields)
            {
                descriptor.Field(field);
            }
            return descriptor;
        }
    }

    public class HighlightFieldDescriptor<T> : Descriptor
    {
        internal Field FieldName;

        public HighlightFieldDescriptor<T> Field(Field field)
        {
            FieldName = field;
            return this;
        }
    }

    public class HighlightDescriptor<T> : Descriptor
    {
        public HighlightDescriptor<T> RequireFieldMatch(bool require)
        {
            Body["require_field_match"] = require;
            return this;
        }

        public HighlightDescriptor<T> NumberOfFragments(int count)
        {
            Body["number_of_fragments"] = count;
            return this;
        }

        public HighlightDescriptor<T> Order(HighlighterOrder order)
        {
            // The order argument is ignored and "score" is always written, whereas the real client
            // writes the order it is given.
            Body["order"] = "score";
            return this;
        }

        public HighlightDescriptor<T> PreTags(params string[] tags)
        {
            Body["pre_tags"] = tags;
            return this;
        }

        public HighlightDescriptor<T> PostTags(params string[] tags)
        {
            Body["post_tags"] = tags;
            return this;
        }

        public HighlightDescriptor<T> Fields(params Func<HighlightFieldDescriptor<T>, HighlightFieldDescriptor<T>>[] fields)
        {
            Body["fields"] = fields.Select(f => f(new HighlightFieldDescriptor<T>()))
                .Select(f => new FieldKeyed(f.FieldName, f.Body)).ToList();
            return this;
        }
    }

    public class SearchDescriptor<T> : Descriptor, ISearchRequest
    {
        private Indices _Index;

        public SearchDescriptor<T> Index(Indices index)
        {
            _Index = index;
            return this;
        }

        private SearchDescriptor<T> Set(string key, object value)
        {
            Body[key] = value;
            return this;
        }

        public SearchDescriptor<T> Source(Func<SourceFilterDescriptor<T>, ISourceFilter> source) => Set("_source", source(new SourceFilterDescriptor<T>()));

        public SearchDescriptor<T> Query(Func<QueryContainerDescriptor<T>, QueryContainer> query) => Set("query", query(new QueryContainerDescriptor<T>()));

        public SearchDescriptor<T> Highlight(Func<HighlightDescriptor<T>, HighlightDescriptor<T>> highlight) => Set("highlight", highlight(new HighlightDescriptor<T>()));

        public SearchDescriptor<T> Sort(Func<SortDescriptor<T>, IPromise<IList<ISort>>> sort) => Set("sort", sort(new SortDescriptor<T>()));

        public SearchDescriptor<T> Size(int? size) => Set("size", size);

        public SearchDescriptor<T> Explain(bool explain = true) => Set("explain", explain);

        public SearchDescriptor<T> TrackTotalHits(bool track = true) => Set("track_total_hits", track);

        public SearchDescriptor<T> SearchAfter(params object[] values) => Set("search_after", values.Select(v => new SourceValue(v)).ToList());

        public SearchDescriptor<T> IndicesBoost(Func<FluentDictionary<string, double>, FluentDictionary<string, double>> boosts) =>
            Set("indices_boost", boosts(new FluentDictionary<string, double>()).Select(b => new Dictionary<string, object> { [b.Key] = b.Value }).ToList());

        internal RequestSpec Build() => new(HttpMethod.Post, $"{_Index?.ToString() ?? "_all"}/_search", Body);
    }
}
