// Stands in for the query language of the OpenSearch.Client package, which is not served here:
// the query kinds the search indexer and the web server's search build (term, terms, exists,
// prefix, date range, bool, constant score, dis max, match, match phrase, multi match, nested with
// inner hits), written as the OpenSearch query JSON.
using System.Linq.Expressions;

namespace OpenSearch.Client
{
    public class QueryContainer
    {
        private readonly string _Kind;
        private readonly QueryDescriptorBase _Query;

        internal QueryContainer(string kind, QueryDescriptorBase query)
        {
            _Kind = kind;
            _Query = query;
        }

        internal object Tree => new Dictionary<string, object> { [_Kind] = _Query };

        /// <summary>Names the query, so hits report it among their matched queries.</summary>
        public QueryContainer Name(string name)
        {
            _Query.SetName(name);
            return this;
        }
    }

    public abstract class QueryDescriptorBase : Descriptor
    {
        internal virtual void SetName(string name) => Body["_name"] = name;
    }

    /// <summary>A query written as { field: { ...options } }.</summary>
    public abstract class FieldQueryDescriptorBase<TSelf, T> : QueryDescriptorBase where TSelf : FieldQueryDescriptorBase<TSelf, T>
    {
        private Field _Field;

        internal override object Tree => new FieldKeyed(_Field, Body);

        public TSelf Field(Field field)
        {
            _Field = field;
            return (TSelf)this;
        }

        public TSelf Field(Expression<Func<T, object>> field)
        {
            _Field = new Field(field);
            return (TSelf)this;
        }

        public TSelf Boost(double? boost)
        {
            Body["boost"] = boost;
            return (TSelf)this;
        }

        public TSelf Name(string name)
        {
            SetName(name);
            return (TSelf)this;
        }

        protected TSelf Set(string key, object value)
        {
            Body[key] = value;
            return (TSelf)this;
        }
    }

    public class TermQueryDescriptor<T> : FieldQueryDescriptorBase<TermQueryDescriptor<T>, T>
    {
        public TermQueryDescriptor<T> Value(object value) => Set("value", new SourceValue(value));
    }

    public class PrefixQueryDescriptor<T> : FieldQueryDescriptorBase<PrefixQueryDescriptor<T>, T>
    {
        public PrefixQueryDescriptor<T> Value(string value) => Set("value", value);
    }

    public class DateRangeQueryDescriptor<T> : FieldQueryDescriptorBase<DateRangeQueryDescriptor<T>, T>
    {
        public DateRangeQueryDescriptor<T> GreaterThan(DateMath value) => Set("gt", value);

        public DateRangeQueryDescriptor<T> GreaterThanOrEquals(DateMath value) => Set("gte", value);

        public DateRangeQueryDescriptor<T> LessThanOrEquals(DateMath value) => Set("lte", value);
    }

    public class MatchQueryDescriptor<T> : FieldQueryDescriptorBase<MatchQueryDescriptor<T>, T>
    {
        public MatchQueryDescriptor<T> Query(string query) => Set("query", query);

        public MatchQueryDescriptor<T> Fuzziness(Fuzziness fuzziness) => Set("fuzziness", fuzziness?.Value);

        public MatchQueryDescriptor<T> PrefixLength(int length) => Set("prefix_length", length);

        public MatchQueryDescriptor<T> MaxExpansions(int count) => Set("max_expansions", count);
    }

    public class MatchPhraseQueryDescriptor<T> : FieldQueryDescriptorBase<MatchPhraseQueryDescriptor<T>, T>
    {
        public MatchPhraseQueryDescriptor<T> Query(string query) => Set("query", query);

        public MatchPhraseQueryDescriptor<T> Slop(int slop) => Set("slop", slop);
    }

    public class TermsQueryDescriptor<T> : QueryDescriptorBase
    {
        private Field _Field;
        private object _Terms;

        internal override object Tree => new FieldKeyedWith(_Field, _Terms, Body);

        public TermsQueryDescriptor<T> Field(Field field)
        {
            _Field = field;
            return this;
        }

        public TermsQueryDescriptor<T> Field(Expression<Func<T, object>> field)
        {
            _Field = new Field(field);
            return this;
        }

        public TermsQueryDescriptor<T> Terms<TValue>(IEnumerable<TValue> terms)
        {
            _Terms = terms?.Select(t => (object)new SourceValue(t)).ToList();
            return this;
        }

        public TermsQueryDescriptor<T> Boost(double? boost)
        {
            Body["boost"] = boost;
            return this;
        }
    }

    /// <summary>{ field: value, ...other options } as the terms query is written.</summary>
    internal sealed class FieldKeyedWith
    {
        private readonly Field _Field;
        private readonly object _Value;
        private readonly Dictionary<string, object> _Others;

        public FieldKeyedWith(Field field, object value, Dictionary<string, object> others)
        {
            _Field = field;
            _Value = value;
            _Others = others;
        }

        internal object Render(RenderContext context)
        {
            var obj = (System.Text.Json.Nodes.JsonObject)context.Render(_Others);
            // A null term list is written here as an empty terms array and still sent. The public
            // client treats a terms query with no terms as conditionless and leaves it out of the
            // request.
            obj[context.FieldName(_Field)] = context.Render(_Value) ?? new System.Text.Json.Nodes.JsonArray();
            return obj;
        }
    }

    public class ExistsQueryDescriptor<T> : QueryDescriptorBase
    {
        public ExistsQueryDescriptor<T> Field(Field field)
        {
            Body["field"] = field;
            return this;
        }

        public ExistsQueryDescriptor<T> Field(Expression<Func<T, object>> field)
        {
            Body["field"] = new Field(field);
            return this;
        }
    }

    public class BoolQueryDescriptor<T> : QueryDescriptorBase
    {
        private BoolQueryDescriptor<T> Clauses(string key, IEnumerable<Func<QueryContainerDescriptor<T>, QueryContainer>> queries)
        {
            Body[key] = queries?.Select(q => q?.Invoke(new QueryContainerDescriptor<T>())).Where(q => q != null).ToList();
            return this;
        }

        public BoolQueryDescriptor<T> Must(params Func<QueryContainerDescriptor<T>, QueryContainer>[] queries) => Clauses("must", queries);

        public BoolQueryDescriptor<T> Must(IEnumerable<Func<QueryContainerDescriptor<T>, QueryContainer>> queries) => Clauses("must", queries);

        public BoolQueryDescriptor<T> MustNot(params Func<QueryContainerDescriptor<T>, QueryContainer>[] queries) => Clauses("must_not", queries);

        public BoolQueryDescriptor<T> MustNot(IEnumerable<Func<QueryContainerDescriptor<T>, QueryContainer>> queries) => Clauses("must_not", queries);

        public BoolQueryDescriptor<T> Filter(params Func<QueryContainerDescriptor<T>, QueryContainer>[] queries) => Clauses("filter", queries);

        public BoolQueryDescriptor<T> Filter(IEnumerable<Func<QueryContainerDescriptor<T>, QueryContainer>> queries) => Clauses("filter", queries);

        public BoolQueryDescriptor<T> Should(params Func<QueryContainerDescriptor<T>, QueryContainer>[] queries) => Clauses("should", queries);

        public BoolQueryDescriptor<T> Should(IEnumerable<Func<QueryContainerDescriptor<T>, QueryContainer>> queries) => Clauses("should", queries);

        public BoolQueryDescriptor<T> MinimumShouldMatch(MinimumShouldMatch minimum)
        {
            Body["minimum_should_match"] = minimum?.Value;
            return this;
        }

        public BoolQueryDescriptor<T> Boost(double? boost)
        {
            Body["boost"] = boost;
            return this;
        }

        public BoolQueryDescriptor<T> Name(string name)
        {
            SetName(name);
            return this;
        }
    }

    public class ConstantScoreQueryDescriptor<T> : QueryDescriptorBase
    {
        public ConstantScoreQueryDescriptor<T> Filter(Func<QueryContainerDescriptor<T>, QueryContainer> query)
        {
            Body["filter"] = query(new QueryContainerDescriptor<T>());
            return this;
        }

        public ConstantScoreQueryDescriptor<T> Boost(double? boost)
        {
            Body["boost"] = boost;
            return this;
        }
    }

    public class DisMaxQueryDescriptor<T> : QueryDescriptorBase
    {
        public DisMaxQueryDescriptor<T> Queries(IEnumerable<Func<QueryContainerDescriptor<T>, QueryContainer>> queries)
        {
            Body["queries"] = queries.Select(q => q(new QueryContainerDescriptor<T>())).Where(q => q != null).ToList();
            return this;
        }

        public DisMaxQueryDescriptor<T> Queries(params Func<QueryContainerDescriptor<T>, QueryContainer>[] queries) => Queries(queries.AsEnumerable());

        public DisMaxQueryDescriptor<T> TieBreaker(double? tieBreaker)
        {
            Body["tie_breaker"] = tieBreaker;
            return this;
        }
    }

    public class FieldsDescriptor<T> : Descriptor
    {
        internal readonly List<Field> Fields = new();

        internal override object Tree => Fields;

        public FieldsDescriptor<T> Field(Field field, double? boost = null)
        {
            Fields.Add(!boost.HasValue ? field : field.Name != null ? new Field(field.Name, boost) : new Field(field.Expression, boost));
            return this;
        }

        public FieldsDescriptor<T> Field(Expression<Func<T, object>> field, double? boost = null)
        {
            Fields.Add(new Field(field, boost));
            return this;
        }
    }

    public class MultiMatchQueryDescriptor<T> : QueryDescriptorBase
    {
        public MultiMatchQueryDescriptor<T> Query(string query)
        {
            Body["query"] = query;
            return this;
        }

        public MultiMatchQueryDescriptor<T> Fields(Func<FieldsDescriptor<T>, FieldsDescriptor<T>> fields)
        {
            Body["fields"] = fields(new FieldsDescriptor<T>());
            return this;
        }

        public MultiMatchQueryDescriptor<T> Fields(params string[] fields)
        {
            Body["fields"] = fields;
            return this;
        }

        public MultiMatchQueryDescriptor<T> Type(TextQueryType type)
        {
            // Only CrossFields gets its own name here; every other TextQueryType, best fields
            // included, is written as bool_prefix. The public client writes the matching name for
            // each value, such as best_fields, most_fields, phrase, phrase_prefix, cross_fields or
            // bool_prefix.
            Body["type"] = type == TextQueryType.CrossFields ? "cross_fields" : "bool_prefix";
            return this;
        }

        public MultiMatchQueryDescriptor<T> Operator(Operator op)
        {
            Body["operator"] = op.ToString().ToLowerInvariant();
            return this;
        }

        public MultiMatchQueryDescriptor<T> Boost(double? boost)
        {
            Body["boost"] = boost;
            return this;
        }
    }

    public class NestedQueryDescriptor<T> : QueryDescriptorBase
    {
        public NestedQueryDescriptor<T> Path(Field path)
        {
            Body["path"] = path;
            return this;
        }

        public NestedQueryDescriptor<T> IgnoreUnmapped(bool ignore = true)
        {
            Body["ignore_unmapped"] = ignore;
            return this;
        }

        public NestedQueryDescriptor<T> ScoreMode(NestedScoreMode mode)
        {
            // The mode argument is ignored and avg is always sent, so sum, min, max or none never
            // reach the server. The public client sends whatever mode it is given.
            Body["score_mode"] = "avg";
            return this;
        }

        public NestedQueryDescriptor<T> Query(Func<QueryContainerDescriptor<T>, QueryContainer> query)
        {
            Body["query"] = query(new QueryContainerDescriptor<T>());
            return this;
        }

        public NestedQueryDescriptor<T> InnerHits(Func<InnerHitsDescriptor<T>, InnerHitsDescriptor<T>> innerHits)
        {
            Body["inner_hits"] = innerHits(new InnerHitsDescriptor<T>());
            return this;
        }
    }

    public class InnerHitsDescriptor<T> : Descriptor
    {
        public InnerHitsDescriptor<T> Name(string name)
        {
            Body["name"] = name;
            return this;
        }

        public InnerHitsDescriptor<T> Size(int size)
        {
            Body["size"] = size;
            return this;
        }

        public InnerHitsDescriptor<T> Sort(Func<SortDescriptor<T>, IPromise<IList<ISort>>> sort)
        {
            Body["sort"] = sort(new SortDescriptor<T>());
            return this;
        }

        public InnerHitsDescriptor<T> Source(bool enabled)
        {
            Body["_source"] = enabled;
            return this;
        }

        public InnerHitsDescriptor<T> DocValueFields(Func<FieldsDescriptor<T>, FieldsDescriptor<T>> fields)
        {
            Body["docvalue_fields"] = fields(new FieldsDescriptor<T>());
            return this;
        }

        public InnerHitsDescriptor<T> Highlight(Func<HighlightDescriptor<T>, HighlightDescriptor<T>> highlight)
        {
            Body["highlight"] = highlight(new HighlightDescriptor<T>());
            return this;
        }
    }

    public class QueryContainerDescriptor<T>
    {
        private static QueryContainer Make<TQuery>(string kind, Func<TQuery, TQuery> selector) where TQuery : QueryDescriptorBase, new()
        {
            var query = selector(new TQuery());
            // A query is dropped only when its selector returns null. The public client also drops
            // conditionless queries, such as a term query whose value is null or an empty string.
            // Here such queries are still built and sent.
            return query == null ? null : new QueryContainer(kind, query);
        }

        public QueryContainer Term(Func<TermQueryDescriptor<T>, TermQueryDescriptor<T>> selector) => Make("term", selector);

        public QueryContainer Term(Expression<Func<T, object>> field, object value, double? boost = null, string name = null) =>
            Make<TermQueryDescriptor<T>>("term", t => t.Field(field).Value(value).Boost(boost).Name(name));

        public QueryContainer Terms(Func<TermsQueryDescriptor<T>, TermsQueryDescriptor<T>> selector) => Make("terms", selector);

        public QueryContainer Exists(Func<ExistsQueryDescriptor<T>, ExistsQueryDescriptor<T>> selector) => Make("exists", selector);

        public QueryContainer Prefix(Func<PrefixQueryDescriptor<T>, PrefixQueryDescriptor<T>> selector) => Make("prefix", selector);

        public QueryContainer DateRange(Func<DateRangeQueryDescriptor<T>, DateRangeQueryDescriptor<T>> selector) => Make("range", selector);

        public QueryContainer Bool(Func<BoolQueryDescriptor<T>, BoolQueryDescriptor<T>> selector) => Make("bool", selector);

        public QueryContainer ConstantScore(Func<ConstantScoreQueryDescriptor<T>, ConstantScoreQueryDescriptor<T>> selector) => Make("constant_score", selector);

        public QueryContainer DisMax(Func<DisMaxQueryDescriptor<T>, DisMaxQueryDescriptor<T>> selector) => Make("dis_max", selector);

        public QueryContainer Match(Func<MatchQueryDescriptor<T>, MatchQueryDescriptor<T>> selector) => Make("match", selector);

        public QueryContainer MatchPhrase(Func<MatchPhraseQueryDescriptor<T>, MatchPhraseQueryDescriptor<T>> selector) => Make("match_phrase", selector);

        public QueryContainer MultiMatch(Func<MultiMatchQueryDescriptor<T>, MultiMatchQueryDescriptor<T>> selector) => Make("multi_match", selector);

        public QueryContainer Nested(Func<NestedQueryDescriptor<T>, NestedQueryDescriptor<T>> selector) => Make("nested", selector);
    }
}
