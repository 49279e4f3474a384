// Part of the loopback index service standing in for an OpenSearch cluster (none can be had here):
// keeps the indices (settings, mappings, documents with versions), the index templates and the
// finished by-query tasks, and carries out the document API: index, scripted update with upsert,
// delete, update/delete by query and search. One lock guards everything, so each request sees and
// leaves a consistent state; writes are visible to the next search at once.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OpenSearch.Server;

public class StoredDocument
{
    public string Id;
    public JsonObject Source;
    public long Version;
    public long SeqNo;
}

public class StoredIndex
{
    public string Name;
    public JsonObject Settings = new();
    public JsonObject Mappings = new();
    public readonly Dictionary<string, StoredDocument> Documents = new();
}

public class ServerException : Exception
{
    public ServerException(int status, string type, string reason) : base(reason)
    {
        Status = status;
        Type = type;
    }

    public int Status { get; }

    public string Type { get; }
}

public class IndexStore
{
    private readonly object _Lock = new();
    private readonly Dictionary<string, StoredIndex> _Indices = new();
    private readonly Dictionary<string, JsonObject> _Templates = new();
    private readonly Dictionary<string, JsonObject> _Tasks = new();
    private long _SeqNo;
    private long _TaskCounter;

    private static void CheckName(string index)
    {
        // OpenSearch also rejects names that hold characters such as spaces, commas, slashes or
        // quotes, or that begin with a hyphen or plus sign; this check lets such names through.
        if (string.IsNullOrEmpty(index) || index.StartsWith('_') || index.Contains('*') || index != index.ToLowerInvariant())
        {
            throw new ServerException(400, "invalid_index_name_exception", $"Invalid index name [{index}]");
        }
    }

    public JsonObject PutTemplate(string name, JsonObject body)
    {
        lock (_Lock)
        {
            _Templates[name] = (JsonObject)body.DeepClone();
            return new JsonObject { ["acknowledged"] = true };
        }
    }

    public JsonObject CreateIndex(string name, JsonObject body)
    {
        lock (_Lock)
        {
            CheckName(name);
            if (_Indices.ContainsKey(name))
            {
                throw new ServerException(400, "resource_already_exists_exception", $"index [{name}] already exists");
            }
            var index = NewIndex(name);
            Merge(index.Settings, body?["settings"] as JsonObject);
            Merge(index.Mappings, body?["mappings"] as JsonObject);
            return new JsonObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name };
        }
    }

    public JsonObject PutMapping(string name, JsonObject body)
    {
        lock (_Lock)
        {
            foreach (var index in Resolve(name, mustExist: true))
            {
                Merge(index.Mappings, body);
            }
            return new JsonObject { ["acknowledged"] = true };
        }
    }

    /// <summary>A new index takes the settings and mappings of every template whose pattern matches its name.</summary>
    private StoredIndex NewIndex(string name)
    {
        var index = new StoredIndex { Name = name };
        foreach (var template in _Templates.Values)
        {
            if ((template["index_patterns"] as JsonArray ?? []).Any(p => Pattern((string)p).IsMatch(name)))
            {
                Merge(index.Settings, template["settings"] as JsonObject);
                Merge(index.Mappings, template["mappings"] as JsonObject);
            }
        }
        _Indices[name] = index;
        return index;
    }

    private static void Merge(JsonObject target, JsonObject source)
    {
        foreach (var (key, value) in source ?? new JsonObject())
        {
            if (value is JsonObject child && target[key] is JsonObject existing)
            {
                Merge(existing, child);
            }
            else
            {
                target[key] = value?.DeepClone();
            }
        }
    }

    private static Regex Pattern(string pattern) => new("^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$");

    /// <summary>Comma-separated names and wildcard patterns; a missing concrete index is skipped unless it must exist.</summary>
    private List<StoredIndex> Resolve(string expression, bool mustExist = false)
    {
        var result = new List<StoredIndex>();
        foreach (var part in expression.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part is "_all" or "*" || part.Contains('*'))
            {
                var regex = Pattern(part == "_all" ? "*" : part);
                result.AddRange(_Indices.Values.Where(i => regex.IsMatch(i.Name)).OrderBy(i => i.Name));
            }
            else if (_Indices.TryGetValue(part, out var index))
            {
                result.Add(index);
            }
            else if (mustExist)
            {
                throw new ServerException(404, "index_not_found_exception", $"no such index [{part}]");
            }
        }
        return result.Distinct().ToList();
    }

    private StoredIndex GetOrCreate(string name)
    {
        CheckName(name);
        return _Indices.TryGetValue(name, out var index) ? index : NewIndex(name);
    }

    /// <summary>
    /// OpenSearch also returns _primary_term, which this reply leaves out, and counts _seq_no per
    /// shard, whereas this reads the one counter shared by every index in the store.
    /// </summary>
    private JsonObject WriteResult(StoredIndex index, string id, string result, long version) => new()
    {
        ["_index"] = index.Name,
        ["_id"] = id,
        ["_version"] = version,
        ["result"] = result,
        ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 },
        ["_seq_no"] = _SeqNo
    };

    public (int Status, JsonObject Body) Index(string indexName, string id, JsonObject source)
    {
        lock (_Lock)
        {
            var index = GetOrCreate(indexName);
            var created = !index.Documents.TryGetValue(id, out var existing);
            var version = (existing?.Version ?? 0) + 1;
            index.Documents[id] = new StoredDocument { Id = id, Source = (JsonObject)source.DeepClone(), Version = version, SeqNo = ++_SeqNo };
            return (created ? 201 : 200, WriteResult(index, id, created ? "created" : "updated", version));
        }
    }

    public (int Status, JsonObject Body) Delete(string indexName, string id)
    {
        lock (_Lock)
        {
            var index = Resolve(indexName, mustExist: true).Single();
            if (!index.Documents.Remove(id, out var removed))
            {
                return (404, WriteResult(index, id, "not_found", 1));
            }
            _SeqNo++;
            return (200, WriteResult(index, id, "deleted", removed.Version + 1));
        }
    }

    /// <summary>
    /// Scripted update: ctx._source is the stored document (or, for a scripted upsert of a missing
    /// document, the upsert document with ctx.op "create"); the script may set ctx.op to "noop".
    /// </summary>
    public (int Status, JsonObject Body) Update(string indexName, string id, JsonObject body)
    {
        lock (_Lock)
        {
            var index = GetOrCreate(indexName);
            index.Documents.TryGetValue(id, out var existing);
            // A doc field for a partial update is never read: OpenSearch merges it into the stored
            // document, while this stub, given an existing document and no script, stores the
            // source unchanged under the next version and answers updated.
            var upsert = body["upsert"] as JsonObject;
            var script = body["script"] as JsonObject;
            var scriptedUpsert = (bool?)body["scripted_upsert"] ?? false;

            if (existing == null && upsert == null)
            {
                throw new ServerException(404, "document_missing_exception", $"[{id}]: document missing");
            }
            if (existing == null && (script == null || !scriptedUpsert))
            {
                index.Documents[id] = new StoredDocument { Id = id, Source = (JsonObject)upsert.DeepClone(), Version = 1, SeqNo = ++_SeqNo };
                return (201, WriteResult(index, id, "created", 1));
            }

            var source = (JsonObject)(existing?.Source ?? upsert).DeepClone();
            var ctx = new JsonObject { ["op"] = existing == null ? "create" : "index", ["_source"] = source, ["_id"] = id, ["_index"] = index.Name };
            if (script != null)
            {
                RunScript(script, ctx);
            }
            // Only noop is honoured; OpenSearch also deletes the document when the script sets
            // ctx.op to delete, but here that op is stored like any other and the document is
            // written.
            if ((string)ctx["op"] == "noop")
            {
                return (200, WriteResult(index, id, "noop", existing?.Version ?? 0));
            }
            var version = (existing?.Version ?? 0) + 1;
            index.Documents[id] = new StoredDocument { Id = id, Source = ctx["_source"] as JsonObject ?? source, Version = version, SeqNo = ++_SeqNo };
            return existing == null ? (201, WriteResult(index, id, "created", version)) : (200, WriteResult(index, id, "updated", version));
        }
    }

    private static void RunScript(JsonObject script, JsonObject ctx)
    {
        try
        {
            Painless.Run((string)script["source"] ?? "", ctx, script["params"]?.DeepClone() as JsonObject);
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException)
        {
            throw new ServerException(400, "script_exception", e.Message);
        }
    }

    private List<(StoredIndex Index, StoredDocument Document)> Matching(string indices, JsonNode query)
    {
        var context = new EvalContext();
        // A named index that does not exist is skipped here too, so update and delete by query on
        // it report zero matches instead of an error.
        return Resolve(indices)
            .SelectMany(i => i.Documents.Values.OrderBy(d => d.SeqNo).Select(d => (i, d)))
            .Where(x => Queries.Eval(query, new Scope { Index = x.i.Name, Id = x.d.Id, Source = x.d.Source }, context).Match)
            .ToList();
    }

    public JsonObject UpdateByQuery(string indices, JsonObject body)
    {
        lock (_Lock)
        {
            long updated = 0, noops = 0;
            var matches = Matching(indices, body["query"]);
            foreach (var (index, document) in matches)
            {
                var ctx = new JsonObject { ["op"] = "index", ["_source"] = document.Source.DeepClone(), ["_id"] = document.Id, ["_index"] = index.Name };
                if (body["script"] is JsonObject script)
                {
                    RunScript(script, ctx);
                }
                if ((string)ctx["op"] == "noop")
                {
                    noops++;
                    continue;
                }
                document.Source = ctx["_source"] as JsonObject ?? document.Source;
                document.Version++;
                document.SeqNo = ++_SeqNo;
                updated++;
            }
            return ByQueryResult(matches.Count, updated, 0, noops);
        }
    }

    public JsonObject DeleteByQuery(string indices, JsonObject body, bool waitForCompletion)
    {
        lock (_Lock)
        {
            var matches = Matching(indices, body["query"]);
            foreach (var (index, document) in matches)
            {
                index.Documents.Remove(document.Id);
                _SeqNo++;
            }
            var result = ByQueryResult(matches.Count, 0, matches.Count, 0);
            if (waitForCompletion)
            {
                return result;
            }
            // The work is already done, so the task is recorded as completed with its counts.
            var taskId = $"loopback:{++_TaskCounter}";
            _Tasks[taskId] = new JsonObject
            {
                ["completed"] = true,
                ["task"] = new JsonObject { ["status"] = new JsonObject { ["deleted"] = matches.Count } },
                ["response"] = result
            };
            return new JsonObject { ["task"] = taskId };
        }
    }

    private static JsonObject ByQueryResult(long total, long updated, long deleted, long noops) => new()
    {
        ["took"] = 0,
        ["timed_out"] = false,
        ["total"] = total,
        ["updated"] = updated,
        ["deleted"] = deleted,
        ["batches"] = total == 0 ? 0 : 1,
        ["version_conflicts"] = 0,
        ["noops"] = noops,
        ["failures"] = new JsonArray()
    };

    public JsonObject GetTask(string taskId)
    {
        lock (_Lock)
        {
            return _Tasks.TryGetValue(taskId, out var task)
                ? (JsonObject)task.DeepClone()
                : throw new ServerException(404, "resource_not_found_exception", $"task [{taskId}] isn't running and hasn't stored its results");
        }
    }

    public JsonObject Search(string indices, JsonObject body)
    {
        lock (_Lock)
        {
            // A concrete index that does not exist is silently skipped and yields no hits, whereas
            // OpenSearch answers a search on a missing index with a 404 index_not_found_exception.
            var documents = Resolve(indices).SelectMany(i => i.Documents.Values.OrderBy(d => d.SeqNo).Select(d => (i.Name, d.Id, d.Source))).ToList();
            return SearchRunner.Run(documents, body ?? new JsonObject());
        }
    }
}
