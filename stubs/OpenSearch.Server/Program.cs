// The loopback index service standing in for an OpenSearch cluster, which cannot be had here: an
// HTTP service on 127.0.0.1 answering the part of the OpenSearch REST API that the replacement
// OpenSearch client sends (stubs/OpenSearch.Client), holding every index in this one process so
// the search indexer (007) and the web server (020) see the same documents. Data lives in memory.
// Start: dotnet run --project stubs/OpenSearch.Server -- --urls http://127.0.0.1:9200
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace OpenSearch.Server;

public static class Program
{
    public const string DEFAULT_URL = "http://127.0.0.1:9200";

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        if (!args.Any(a => a.StartsWith("--urls", StringComparison.Ordinal)) && Environment.GetEnvironmentVariable("ASPNETCORE_URLS") == null)
        {
            app.Urls.Add(DEFAULT_URL);
        }
        await app.RunAsync();
    }

    /// <summary>Builds the service with its own store; the caller adds the address and starts it.</summary>
    public static WebApplication Build(string[] args, IndexStore store = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        store ??= new IndexStore();
        app.Map("/{**path}", context => Handle(context, store));
        return app;
    }

    private static async Task Handle(HttpContext context, IndexStore store)
    {
        var request = context.Request;
        var segments = (request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var method = request.Method;
        int status = 200;
        JsonNode result;
        try
        {
            JsonObject body = null;
            if (request.ContentLength is > 0 || request.Headers.TransferEncoding.Count > 0)
            {
                body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            }
            switch (segments)
            {
                case []:
                    // Fixed reply: OpenSearch reports its actual version, cluster name and more,
                    // while here the version number is always 2.0.0.
                    result = new JsonObject { ["name"] = "loopback", ["version"] = new JsonObject { ["distribution"] = "opensearch", ["number"] = "2.0.0" } };
                    break;
                case ["_template", var name] when method == "PUT" || method == "POST":
                    result = store.PutTemplate(name, body ?? new JsonObject());
                    break;
                case ["_tasks", var taskId] when method == "GET":
                    result = store.GetTask(taskId);
                    break;
                case [var index] when method == "PUT":
                    result = store.CreateIndex(index, body);
                    break;
                case [var index, "_mapping"] when method == "PUT" || method == "POST":
                    result = store.PutMapping(index, body ?? new JsonObject());
                    break;
                // Query parameters such as refresh, routing or if_seq_no are not read, so a write
                // never fails with a version conflict and is visible to the next search at once.
                case [var index, "_doc", var id] when method == "PUT" || method == "POST":
                    (status, result) = store.Index(index, id, body ?? throw new ServerException(400, "parse_exception", "request body is required"));
                    break;
                case [var index, "_doc", var id] when method == "DELETE":
                    (status, result) = store.Delete(index, id);
                    break;
                case [var index, "_update", var id] when method == "POST":
                    (status, result) = store.Update(index, id, body ?? throw new ServerException(400, "parse_exception", "request body is required"));
                    break;
                case [var indices, "_update_by_query"] when method == "POST":
                    result = store.UpdateByQuery(indices, body ?? new JsonObject());
                    break;
                case [var indices, "_delete_by_query"] when method == "POST":
                    result = store.DeleteByQuery(indices, body ?? new JsonObject(), request.Query["wait_for_completion"] != "false");
                    break;
                case [var indices, "_search"] when method == "POST" || method == "GET":
                    result = store.Search(indices, body);
                    break;
                case ["_search"] when method == "POST" || method == "GET":
                    result = store.Search("_all", body);
                    break;
                default:
                    throw new ServerException(405, "illegal_argument_exception", $"no handler for [{method}] {request.Path}");
            }
        }
        catch (ServerException e)
        {
            status = e.Status;
            result = Json.Error(e.Type, e.Message, e.Status);
        }
        catch (Exception e) when (e is JsonException or FormatException or NotSupportedException or InvalidOperationException)
        {
            status = 400;
            result = Json.Error(e is NotSupportedException ? "parsing_exception" : "illegal_argument_exception", e.Message, 400);
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(result.ToJsonString());
    }
}
