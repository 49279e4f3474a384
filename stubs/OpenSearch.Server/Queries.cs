// Part of the loopback index service standing in for an OpenSearch cluster (none can be had here):
// evaluates the query language against one stored document and scores it. Supported: term, terms,
// exists, prefix, range (numbers and dates with date math), bool (must, filter, must_not, should,
// minimum_should_match), constant_score, dis_max, match (operator, fuzziness, prefix_length),
// match_phrase (slop), multi_match (cross_fields, bool_prefix; field^boost) and nested (average
// score, inner hits); "_name" on any of them.
// Fields are read from the document source; a path that ends inside a text value ("Name.keyword",
// "Name.suggestion._2gram") reads that value as a sub-field: "keyword"/"raw" compare the whole value
// (lowercased, as the lowercase normalizer), other sub-fields and plain text fields compare the
// analysed tokens (standard analysis: lowercase words). Scores are simple sums of matched
// clause boosts, weighted by the share of query tokens matched.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OpenSearch.Server;

public sealed class Scope
{
    public string Index;
    public string Id;
    public JsonObject Source;
    public string NestedPath;
    public JsonNode NestedElement;
}

public sealed class InnerMatch
{
    public int Offset;
    public JsonNode Element;
    public double Score;
    public List<string> Names;
}

public sealed class InnerHitsState
{
    public string Path;
    public JsonObject Spec;
    public JsonNode Query;
    public List<InnerMatch> Matches;
}

public sealed class EvalContext
{
    public readonly List<string> Names = new();
    public readonly Dictionary<string, InnerHitsState> InnerHits = new();
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
}

public static class Queries
{
    private static readonly Regex WORD = new(@"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*", RegexOptions.Compiled);

    public static List<(string Token, int Start, int End)> Analyze(string text) =>
        text == null ? [] : WORD.Matches(text).Select(m => (m.Value.ToLowerInvariant(), m.Index, m.Index + m.Length)).ToList();

    public static List<string> Tokens(string text) => Analyze(text).Select(t => t.Token).ToList();

    private static readonly string[] WHOLE_VALUE_SUBFIELDS = ["keyword", "raw"];

    public static bool IsWholeValue(string subfield) => subfield != null && WHOLE_VALUE_SUBFIELDS.Contains(subfield);

    /// <summary>The values at a dotted path; arrays are flattened. subfield is set when the path ends inside a value.</summary>
    public static List<JsonNode> Values(Scope scope, string field, out string subfield)
    {
        subfield = null;
        var values = new List<JsonNode>();
        switch (field)
        {
            case "_index":
                values.Add(JsonValue.Create(scope.Index));
                return values;
            case "_id":
                values.Add(JsonValue.Create(scope.Id));
                return values;
        }
        if (scope.NestedPath != null && field.StartsWith(scope.NestedPath + ".", StringComparison.Ordinal))
        {
            Collect(scope.NestedElement, field[(scope.NestedPath.Length + 1)..].Split('.'), 0, values, ref subfield);
        }
        else
        {
            Collect(scope.Source, field.Split('.'), 0, values, ref subfield);
        }
        return values;
    }

    private static void Collect(JsonNode node, string[] segments, int i, List<JsonNode> values, ref string subfield)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                Collect(item, segments, i, values, ref subfield);
            }
            return;
        }
        if (node == null)
        {
            return;
        }
        if (i == segments.Length)
        {
            values.Add(node);
            return;
        }
        if (node is JsonObject obj)
        {
            if (obj.TryGetPropertyValue(segments[i], out var child))
            {
                Collect(child, segments, i + 1, values, ref subfield);
            }
            return;
        }
        subfield = string.Join(".", segments[i..]);
        values.Add(node);
    }

    /// <summary>Splits "field^2" into the field and its boost.</summary>
    public static (string Field, double Boost) FieldBoost(string spec)
    {
        var parts = spec.Split('^');
        return (parts[0], parts.Length > 1 ? double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) : 1);
    }

    /// <summary>For queries written as { field: options } or { field: value }: the field and its options.</summary>
    public static (string Field, JsonObject Options) FieldQuery(JsonObject body, string valueKey)
    {
        var pair = body.First(p => p.Key is not ("_name" or "boost"));
        var options = pair.Value as JsonObject ?? new JsonObject { [valueKey] = pair.Value?.DeepClone() };
        return (pair.Key, options);
    }

    private static double Boost(JsonObject options) => options?["boost"] is JsonNode b ? (double)Json.Number(b) : 1;

    private static string Name(JsonObject body, JsonObject options) => (string)(body?["_name"] ?? options?["_name"]);

    public static (bool Match, double Score) Eval(JsonNode query, Scope scope, EvalContext context)
    {
        if (query is not JsonObject container || container.Count == 0)
        {
            return (true, 1);
        }
        var (kind, node) = container.First();
        var body = node as JsonObject ?? new JsonObject();
        JsonObject options = null;
        (bool Match, double Score) result;
        switch (kind)
        {
            case "term":
            {
                (var field, options) = FieldQuery(body, "value");
                var values = Values(scope, field, out var sub);
                result = (values.Any(v => TermMatches(v, options["value"], sub)), Boost(options));
                break;
            }
            case "terms":
            {
                var (field, list) = body.First(p => p.Key is not ("_name" or "boost"));
                var values = Values(scope, field, out var sub);
                var terms = list as JsonArray ?? [];
                result = (values.Any(v => terms.Any(t => TermMatches(v, t, sub))), Boost(body));
                break;
            }
            case "exists":
                result = (Values(scope, (string)body["field"], out _).Any(v => v is not JsonValue jv || jv.GetValueKind() != System.Text.Json.JsonValueKind.Null), 1);
                break;
            case "prefix":
            {
                (var field, options) = FieldQuery(body, "value");
                var prefix = Json.Text(options["value"]) ?? "";
                var values = Values(scope, field, out var sub);
                result = (values.Any(v => PrefixMatches(v, prefix, sub)), Boost(options));
                break;
            }
            case "range":
            {
                (var field, options) = FieldQuery(body, "gte");
                var values = Values(scope, field, out _);
                result = (values.Any(v => InRange(v, options, context.Now)), Boost(options));
                break;
            }
            case "bool":
                result = Bool(body, scope, context);
                break;
            case "constant_score":
                result = (Eval(body["filter"], scope, context).Match, Boost(body));
                break;
            case "dis_max":
            {
                var scores = (body["queries"] as JsonArray ?? []).Select(q => Eval(q, scope, context)).Where(r => r.Match).Select(r => r.Score).ToList();
                var tie = body["tie_breaker"] is JsonNode t ? (double)Json.Number(t) : 0;
                result = scores.Count == 0 ? (false, 0) : (true, (scores.Max() + tie * (scores.Sum() - scores.Max())) * Boost(body));
                break;
            }
            case "match":
            {
                (var field, options) = FieldQuery(body, "query");
                result = Match(scope, [(field, 1)], options, Json.Text(options["query"]));
                break;
            }
            case "match_phrase":
            {
                (var field, options) = FieldQuery(body, "query");
                var slop = options["slop"] is JsonNode s ? (int)Json.Number(s) : 0;
                var ok = Values(scope, field, out _).Any(v => PhraseMatches(Tokens(Json.Text(v)), Tokens(Json.Text(options["query"])), slop));
                result = (ok, ok ? Boost(options) : 0);
                break;
            }
            case "multi_match":
                result = MultiMatch(body, scope);
                break;
            case "nested":
                result = Nested(body, scope, context);
                break;
            default:
                throw new NotSupportedException($"no [query] registered for [{kind}]");
        }
        if (result.Match && Name(body, options) is { } name && !context.Names.Contains(name))
        {
            context.Names.Add(name);
        }
        return result;
    }

    private static (bool, double) Bool(JsonObject body, Scope scope, EvalContext context)
    {
        List<JsonNode> Clauses(string key) => body[key] switch
        {
            JsonArray array => array.ToList(),
            JsonObject single => [single],
            _ => []
        };
        var score = 0.0;
        var matched = true;
        foreach (var clause in Clauses("must"))
        {
            var r = Eval(clause, scope, context);
            matched &= r.Match;
            score += r.Score;
        }
        foreach (var clause in Clauses("filter"))
        {
            matched &= Eval(clause, scope, context).Match;
        }
        foreach (var clause in Clauses("must_not"))
        {
            matched &= !Eval(clause, scope, new EvalContext { Now = context.Now }).Match;
        }
        var should = Clauses("should");
        var shouldMatched = 0;
        foreach (var clause in should)
        {
            var r = Eval(clause, scope, context);
            if (r.Match)
            {
                shouldMatched++;
                score += r.Score;
            }
        }
        var minimum = body["minimum_should_match"] is JsonNode m
            ? (int)Json.Number(m)
            : should.Count > 0 && Clauses("must").Count == 0 && Clauses("filter").Count == 0 ? 1 : 0;
        matched &= shouldMatched >= minimum;
        return (matched, matched ? score * Boost(body) : 0);
    }

    private static (bool, double) Match(Scope scope, List<(string Field, double Boost)> fields, JsonObject options, string text)
    {
        var queryTokens = Tokens(text);
        if (queryTokens.Count == 0)
        {
            return (false, 0);
        }
        var and = (string)options["operator"] == "and";
        var fuzziness = options["fuzziness"] is JsonNode z ? (int)Json.Number(z) : 0;
        var prefixLength = options["prefix_length"] is JsonNode p ? (int)Json.Number(p) : 0;
        var best = 0.0;
        var matchedAny = false;
        foreach (var (field, boost) in fields)
        {
            var fieldTokens = Values(scope, field, out _).SelectMany(v => Tokens(Json.Text(v))).ToList();
            var count = queryTokens.Count(q => fieldTokens.Any(f => TokenMatches(q, f, fuzziness, prefixLength)));
            if (and ? count == queryTokens.Count : count > 0)
            {
                matchedAny = true;
                // Each field scores its boost times the share of query tokens it matched: 3 of 4
                // tokens at boost 2 gives 1.5. OpenSearch scores with BM25 instead, so these
                // values do not match its scores.
                best = Math.Max(best, boost * count / queryTokens.Count);
            }
        }
        return (matchedAny, matchedAny ? best * Boost(options) : 0);
    }

    private static (bool, double) MultiMatch(JsonObject body, Scope scope)
    {
        var fields = (body["fields"] as JsonArray ?? []).Select(f => FieldBoost((string)f)).ToList();
        var text = Json.Text(body["query"]);
        // Every type other than bool_prefix is scored as cross_fields here, whereas OpenSearch's
        // default best_fields type scores each field on its own and keeps the best one.
        var prefixLast = (string)body["type"] == "bool_prefix";
        var and = (string)body["operator"] == "and";
        var queryTokens = Tokens(text);
        if (queryTokens.Count == 0)
        {
            return (false, 0);
        }
        List<string> FieldTokens(string field) => Values(scope, field, out _).SelectMany(v => Tokens(Json.Text(v))).ToList();

        // cross_fields: each query word may match in any field; bool_prefix also takes the last word as a prefix.
        var score = 0.0;
        var matched = 0;
        for (var i = 0; i < queryTokens.Count; i++)
        {
            var asPrefix = prefixLast && i == queryTokens.Count - 1;
            var hit = fields.Where(f => FieldTokens(f.Field).Any(t => asPrefix ? t.StartsWith(queryTokens[i], StringComparison.Ordinal) : t == queryTokens[i])).ToList();
            if (hit.Count > 0)
            {
                matched++;
                score += hit.Max(f => f.Boost);
            }
        }
        var ok = and ? matched == queryTokens.Count : matched > 0;
        return (ok, ok ? score / queryTokens.Count * Boost(body) : 0);
    }

    private static (bool, double) Nested(JsonObject body, Scope scope, EvalContext context)
    {
        var path = (string)body["path"];
        var elements = Values(scope, path, out _);
        var matches = new List<InnerMatch>();
        for (var i = 0; i < elements.Count; i++)
        {
            var elementContext = new EvalContext { Now = context.Now };
            var elementScope = new Scope { Index = scope.Index, Id = scope.Id, Source = scope.Source, NestedPath = path, NestedElement = elements[i] };
            var r = Eval(body["query"], elementScope, elementContext);
            if (r.Match)
            {
                matches.Add(new InnerMatch { Offset = i, Element = elements[i], Score = r.Score, Names = elementContext.Names });
            }
        }
        if (matches.Count == 0)
        {
            return (false, 0);
        }
        if (body["inner_hits"] is JsonObject spec)
        {
            context.InnerHits[(string)spec["name"] ?? path] = new InnerHitsState { Path = path, Spec = spec, Query = body["query"], Matches = matches };
        }
        // The score is always the average of the matching elements, because score_mode is not read
        // here, unlike OpenSearch, which also offers max, min, sum and none.
        return (true, matches.Average(m => m.Score) * Boost(body));
    }

    public static bool TermMatches(JsonNode value, JsonNode term, string subfield)
    {
        if (term == null)
        {
            return false;
        }
        if (Json.IsNumber(value) || value is JsonValue v && v.TryGetValue<bool>(out _))
        {
            return Json.IsNumber(value) && (Json.IsNumber(term) || decimal.TryParse(Json.Text(term), out _))
                ? Json.Number(value) == Json.Number(term)
                : Json.Text(value) == Json.Text(term);
        }
        var text = Json.Text(value);
        var wanted = Json.Text(term);
        if (IsWholeValue(subfield))
        {
            return string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase);
        }
        // A value read with no sub-field also matches when the whole value equals the term
        // ignoring case, whereas OpenSearch compares keyword fields exactly and matches analysed
        // text fields only token by token.
        return subfield == null && string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase) || Tokens(text).Contains(wanted);
    }

    private static bool PrefixMatches(JsonNode value, string prefix, string subfield)
    {
        var text = Json.Text(value) ?? "";
        if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The prefix is lowercased before it is tried on the tokens, whereas an OpenSearch prefix
        // query leaves its value unnormalised unless case_insensitive is set.
        return !IsWholeValue(subfield) && Tokens(text).Any(t => t.StartsWith(prefix.ToLowerInvariant(), StringComparison.Ordinal));
    }

    private static bool InRange(JsonNode value, JsonObject options, DateTimeOffset now)
    {
        var numeric = Json.IsNumber(value);
        if (!numeric && !Json.TryDate(value, out _))
        {
            return false;
        }
        foreach (var (op, bound) in options)
        {
            // Options such as format and time_zone are skipped here, so date bounds are read
            // without them, unlike OpenSearch, which applies them.
            if (op is not ("gt" or "gte" or "lt" or "lte") || bound == null)
            {
                continue;
            }
            int order;
            if (numeric && Json.IsNumber(bound))
            {
                order = Json.Number(value).CompareTo(Json.Number(bound));
            }
            else
            {
                Json.TryDate(value, out var date);
                order = date.CompareTo(Json.DateMath(bound, now));
            }
            var ok = op switch { "gt" => order > 0, "gte" => order >= 0, "lt" => order < 0, _ => order <= 0 };
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    public static bool TokenMatches(string query, string token, int fuzziness, int prefixLength)
    {
        if (query == token)
        {
            return true;
        }
        if (fuzziness == 0 || prefixLength > Math.Min(query.Length, token.Length) || string.CompareOrdinal(query, 0, token, 0, prefixLength) != 0)
        {
            return false;
        }
        return EditDistance(query, token) <= fuzziness;
    }

    private static int EditDistance(string a, string b)
    {
        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var current = new int[b.Length + 1];
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
            previous = current;
        }
        return previous[b.Length];
    }

    /// <summary>The query tokens appear in order, with at most slop extra tokens between them in total.</summary>
    public static bool PhraseMatches(List<string> field, List<string> phrase, int slop)
    {
        if (phrase.Count == 0)
        {
            return false;
        }
        // The phrase words must keep their order here, whereas OpenSearch's slop also lets words
        // swap places at enough slop.
        for (var start = 0; start < field.Count; start++)
        {
            if (field[start] != phrase[0])
            {
                continue;
            }
            var position = start;
            var gaps = 0;
            var found = true;
            for (var k = 1; k < phrase.Count && found; k++)
            {
                found = false;
                for (var j = position + 1; j < field.Count && j - position - 1 + gaps <= slop; j++)
                {
                    if (field[j] == phrase[k])
                    {
                        gaps += j - position - 1;
                        position = j;
                        found = true;
                        break;
                    }
                }
            }
            if (found)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The words of the query that can be highlighted, with the field each was asked on.</summary>
    public static List<(string Field, string Text, bool Prefix)> HighlightTerms(JsonNode query)
    {
        var terms = new List<(string, string, bool)>();
        void Walk(JsonNode node)
        {
            switch (node)
            {
                case JsonArray array:
                    foreach (var item in array) Walk(item);
                    return;
                case not JsonObject:
                    return;
            }
            foreach (var (kind, value) in (JsonObject)node)
            {
                if (value is not JsonObject body)
                {
                    Walk(value);
                    continue;
                }
                switch (kind)
                {
                    case "term":
                    case "prefix":
                    case "match":
                    case "match_phrase":
                        var (field, options) = FieldQuery(body, kind is "term" or "prefix" ? "value" : "query");
                        var text = Json.Text(options[kind is "term" or "prefix" ? "value" : "query"]);
                        terms.Add((field, text, kind == "prefix"));
                        break;
                    case "multi_match":
                        foreach (var f in body["fields"] as JsonArray ?? [])
                        {
                            terms.Add((FieldBoost((string)f).Field, Json.Text(body["query"]), (string)body["type"] == "bool_prefix"));
                        }
                        break;
                    case "must_not":
                    case "inner_hits":
                        break;
                    default:
                        Walk(body);
                        break;
                }
            }
        }
        Walk(query);
        return terms.Where(t => t.Item2 != null && t.Item1 != "_index").ToList();
    }

    /// <summary>Wraps the matching words of a field's value in the tags; null when nothing matches.</summary>
    public static string Highlight(Scope scope, string field, List<(string Field, string Text, bool Prefix)> terms, bool requireFieldMatch, string pre, string post)
    {
        string Base(string f) => f.Split('.') is var parts && WHOLE_VALUE_SUBFIELDS.Contains(parts[^1]) ? string.Join(".", parts[..^1]) : f;
        var relevant = requireFieldMatch ? terms.Where(t => t.Field == field || Base(t.Field) == Base(field)).ToList() : terms;
        foreach (var value in Values(scope, field, out var sub))
        {
            var text = Json.Text(value);
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }
            if (IsWholeValue(sub))
            {
                if (relevant.Any(t => string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase)))
                {
                    return pre + text + post;
                }
                continue;
            }
            var words = relevant.SelectMany(t => Tokens(t.Text).Select(w => (Word: w, t.Prefix))).ToList();
            var marked = Analyze(text).Where(token => words.Any(w => w.Prefix ? token.Token.StartsWith(w.Word, StringComparison.Ordinal) : token.Token == w.Word)).ToList();
            if (marked.Count == 0)
            {
                continue;
            }
            var builder = new System.Text.StringBuilder();
            var at = 0;
            foreach (var (_, start, end) in marked)
            {
                builder.Append(text, at, start - at).Append(pre).Append(text, start, end - start).Append(post);
                at = end;
            }
            builder.Append(text, at, text.Length - at);
            // Only one fragment is returned, whereas OpenSearch returns up to number_of_fragments
            // fragments, 5 by default, of about fragment_size characters, 100 by default.
            return Fragment(builder.ToString(), pre, post);
        }
        return null;
    }

    /// <summary>Long values are cut to a window of about 250 characters from just before the first highlight.</summary>
    private static string Fragment(string text, string pre, string post)
    {
        if (text.Length <= 300)
        {
            return text;
        }
        var first = text.IndexOf(pre, StringComparison.Ordinal);
        var start = Math.Max(0, first - 50);
        var end = Math.Min(text.Length, start + 250);
        var lastOpen = text.LastIndexOf(pre, end - 1, end - start, StringComparison.Ordinal);
        if (lastOpen >= 0 && text.IndexOf(post, lastOpen, StringComparison.Ordinal) is var close && close >= 0 && close + post.Length > end)
        {
            end = close + post.Length;
        }
        return text[start..end];
    }
}
