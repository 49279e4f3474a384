// Part of the loopback index service standing in for an OpenSearch cluster (none can be had here):
// runs a search body over the documents of the chosen indices - query, indices_boost, sort (by
// _score or fields), search_after, size, _source filtering, highlight, matched queries, nested
// inner hits (with their own sort, size, docvalue_fields and highlight), explain and total hits.
using System.Text.Json.Nodes;

namespace OpenSearch.Server;

public static class SearchRunner
{
    private sealed class Hit
    {
        public string Index;
        public string Id;
        public JsonObject Source;
        public double Score;
        public EvalContext Context;
        public List<JsonNode> SortValues;
    }

    public static JsonObject Run(List<(string Index, string Id, JsonObject Source)> documents, JsonObject body)
    {
        var now = DateTimeOffset.UtcNow;
        var boosts = new Dictionary<string, double>();
        foreach (var entry in body["indices_boost"] as JsonArray ?? [])
        {
            foreach (var (index, boost) in (JsonObject)entry!)
            {
                boosts[index] = (double)Json.Number(boost);
            }
        }

        var hits = new List<Hit>();
        foreach (var (index, id, source) in documents)
        {
            var context = new EvalContext { Now = now };
            var (match, score) = Queries.Eval(body["query"], new Scope { Index = index, Id = id, Source = source }, context);
            if (match)
            {
                hits.Add(new Hit { Index = index, Id = id, Source = source, Score = score * boosts.GetValueOrDefault(index, 1), Context = context });
            }
        }

        var sorts = ReadSorts(body["sort"]);
        foreach (var hit in hits)
        {
            hit.SortValues = sorts.Select(s => s.Field == "_score" ? JsonValue.Create(hit.Score) : SortValue(hit, s.Field)).ToList();
        }
        var ordered = hits.ToList();
        ordered.Sort((a, b) => CompareHits(a.SortValues, b.SortValues, sorts));

        if (body["search_after"] is JsonArray after)
        {
            var cursor = after.Select(v => v?.DeepClone()).ToList();
            ordered = ordered.Where(h => CompareHits(h.SortValues, cursor, sorts) > 0).ToList();
        }

        var size = body["size"] is JsonNode sizeNode ? (int)Json.Number(sizeNode) : 10;
        var highlight = body["highlight"] as JsonObject;
        var terms = highlight == null ? null : Queries.HighlightTerms(body["query"]);
        var hitsJson = new JsonArray();
        // from is not read, so paging starts at the first hit, unlike OpenSearch, which skips that
        // many hits.
        foreach (var hit in ordered.Take(size))
        {
            var json = new JsonObject
            {
                ["_index"] = hit.Index,
                ["_id"] = hit.Id,
                ["_score"] = hit.Score,
                ["_source"] = FilterSource(hit.Source, body["_source"])
            };
            if (highlight != null)
            {
                var found = Highlights(new Scope { Index = hit.Index, Id = hit.Id, Source = hit.Source }, highlight, terms);
                if (found.Count > 0)
                {
                    json["highlight"] = found;
                }
            }
            if (hit.Context.Names.Count > 0)
            {
                json["matched_queries"] = new JsonArray(hit.Context.Names.Select(n => (JsonNode)n).ToArray());
            }
            if (hit.Context.InnerHits.Count > 0)
            {
                var inner = new JsonObject();
                foreach (var (name, state) in hit.Context.InnerHits)
                {
                    inner[name] = InnerHits(hit, state);
                }
                json["inner_hits"] = inner;
            }
            if ((bool?)body["explain"] == true)
            {
                json["_explanation"] = Explanation(hit.Score, hit.Context.Names);
            }
            if (sorts.Count > 0 && body["sort"] != null)
            {
                json["sort"] = new JsonArray(hit.SortValues.Select(v => v?.DeepClone()).ToArray());
            }
            hitsJson.Add(json);
        }

        var hitsObject = new JsonObject();
        // The count is exact with "eq" and is taken after search_after filtering, whereas
        // OpenSearch by default stops at 10,000 with "gte" and does not reduce the total for
        // search_after.
        if (body["track_total_hits"] is not JsonValue track || !track.TryGetValue<bool>(out var tracked) || tracked)
        {
            hitsObject["total"] = new JsonObject { ["value"] = ordered.Count, ["relation"] = "eq" };
        }
        hitsObject["max_score"] = ordered.Count == 0 ? null : ordered.Max(h => h.Score);
        hitsObject["hits"] = hitsJson;
        // took and the shard counts are fixed values here.
        return new JsonObject
        {
            ["took"] = 0,
            ["timed_out"] = false,
            ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
            ["hits"] = hitsObject
        };
    }

    /// <summary>
    /// The explanation only repeats the score and the matched query names, with no details, unlike
    /// OpenSearch's tree of explanations.
    /// </summary>
    private static JsonObject Explanation(double score, List<string> names) => new()
    {
        ["value"] = score,
        ["description"] = names.Count == 0 ? "sum of matched clauses" : $"sum of matched clauses: {string.Join(", ", names)}",
        ["details"] = new JsonArray()
    };

    private static List<(string Field, bool Descending)> ReadSorts(JsonNode sort)
    {
        var result = new List<(string, bool)>();
        // Sort entries written as plain strings, such as "name", are skipped, although OpenSearch
        // accepts them.
        foreach (var item in (sort as JsonArray ?? []).OfType<JsonObject>())
        {
            foreach (var (field, spec) in item)
            {
                var order = (string)spec?["order"];
                result.Add((field, order != null ? order == "desc" : field == "_score"));
            }
        }
        return result.Count == 0 ? [("_score", true)] : result;
    }

    /// <summary>Dates sort (and page) as epoch milliseconds, as OpenSearch returns them.</summary>
    private static JsonNode SortValue(Hit hit, string field)
    {
        // Only the first value of a field with many values is used, whereas OpenSearch by default
        // sorts on the minimum value for ascending order and the maximum for descending order.
        var value = Queries.Values(new Scope { Index = hit.Index, Id = hit.Id, Source = hit.Source }, field, out _).FirstOrDefault();
        if (value == null || Json.IsNumber(value))
        {
            return value?.DeepClone();
        }
        var text = Json.Text(value);
        if (text != null && text.Length >= 10 && char.IsDigit(text[0]) && text[4] == '-' && Json.TryDate(value, out var date))
        {
            return JsonValue.Create(date.ToUnixTimeMilliseconds());
        }
        return value.DeepClone();
    }

    private static int CompareHits(List<JsonNode> a, List<JsonNode> b, List<(string Field, bool Descending)> sorts)
    {
        for (var i = 0; i < sorts.Count && i < a.Count && i < b.Count; i++)
        {
            // Missing values go last whatever the order.
            if (a[i] == null || b[i] == null)
            {
                if (a[i] != b[i])
                {
                    return a[i] == null ? 1 : -1;
                }
                continue;
            }
            var order = Json.IsNumber(a[i]) && !Json.IsNumber(b[i]) ? Json.Number(a[i]).CompareTo(Json.Number(b[i])) : Json.Compare(a[i], b[i]);
            if (order != 0)
            {
                return sorts[i].Descending ? -order : order;
            }
        }
        return 0;
    }

    private static JsonNode FilterSource(JsonObject source, JsonNode filter)
    {
        switch (filter)
        {
            case null:
                return source.DeepClone();
            case JsonValue v when v.TryGetValue<bool>(out var enabled):
                return enabled ? source.DeepClone() : null;
        }
        var includes = (filter["includes"] as JsonArray ?? []).Select(x => (string)x).ToList();
        var excludes = (filter["excludes"] as JsonArray ?? []).Select(x => (string)x).ToList();
        var result = new JsonObject();
        foreach (var (key, value) in source)
        {
            // Only top-level keys are compared, with no wildcards or dotted paths, unlike
            // OpenSearch.
            if ((includes.Count == 0 || includes.Contains(key)) && !excludes.Contains(key))
            {
                result[key] = value?.DeepClone();
            }
        }
        return result;
    }

    private static JsonObject Highlights(Scope scope, JsonObject highlight, List<(string Field, string Text, bool Prefix)> terms)
    {
        var pre = (string)(highlight["pre_tags"] as JsonArray)?.FirstOrDefault() ?? "<em>";
        var post = (string)(highlight["post_tags"] as JsonArray)?.FirstOrDefault() ?? "</em>";
        var requireFieldMatch = (bool?)highlight["require_field_match"] ?? true;
        // Only the array form of fields is read. The usual object form, { "fields": { "name": {} }
        // }, gives no highlights here.
        var fields = (highlight["fields"] as JsonArray ?? []).OfType<JsonObject>().SelectMany(o => o.Select(p => p.Key)).ToList();
        var result = new JsonObject();
        foreach (var field in fields)
        {
            var fragment = Queries.Highlight(scope, field, terms, requireFieldMatch, pre, post);
            if (fragment != null)
            {
                result[field] = new JsonArray(fragment);
            }
        }
        return result;
    }

    private static JsonObject InnerHits(Hit hit, InnerHitsState state)
    {
        var spec = state.Spec;
        var size = spec["size"] is JsonNode s ? (int)Json.Number(s) : 3;
        // Only a leading ascending _score sort is honoured. Any other sort gives descending score
        // order here, whereas OpenSearch sorts inner hits by the given fields.
        var ascending = ReadSorts(spec["sort"]).FirstOrDefault() is { Field: "_score", Descending: false };
        var matches = ascending ? state.Matches.OrderBy(m => m.Score) : state.Matches.OrderByDescending(m => m.Score);
        var highlight = spec["highlight"] as JsonObject;
        var terms = highlight == null ? null : Queries.HighlightTerms(state.Query);
        var hits = new JsonArray();
        foreach (var match in matches.Take(size))
        {
            var scope = new Scope { Index = hit.Index, Id = hit.Id, Source = hit.Source, NestedPath = state.Path, NestedElement = match.Element };
            var json = new JsonObject
            {
                ["_index"] = hit.Index,
                ["_id"] = hit.Id,
                ["_nested"] = new JsonObject { ["field"] = state.Path, ["offset"] = match.Offset },
                ["_score"] = match.Score
            };
            if ((bool?)spec["_source"] != false)
            {
                json["_source"] = match.Element.DeepClone();
            }
            if (spec["docvalue_fields"] is JsonArray docValues)
            {
                var fields = new JsonObject();
                foreach (var field in docValues.Select(f => (string)f))
                {
                    var values = Queries.Values(scope, field, out _);
                    if (values.Count > 0)
                    {
                        fields[field] = new JsonArray(values.Select(v => v.DeepClone()).ToArray());
                    }
                }
                json["fields"] = fields;
            }
            if (highlight != null)
            {
                json["highlight"] = Highlights(scope, highlight, terms);
            }
            if (match.Names.Count > 0)
            {
                json["matched_queries"] = new JsonArray(match.Names.Select(n => (JsonNode)n).ToArray());
            }
            hits.Add(json);
        }
        return new JsonObject
        {
            ["hits"] = new JsonObject
            {
                ["total"] = new JsonObject { ["value"] = state.Matches.Count, ["relation"] = "eq" },
                ["max_score"] = state.Matches.Max(m => m.Score),
                ["hits"] = hits
            }
        };
    }
}
