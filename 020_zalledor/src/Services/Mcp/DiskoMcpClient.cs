/*
 * Sends HTTP calls to the context service. Each method builds a relative path under
 * "context/{shortcut}" and returns decoded JSON or raw bytes. Relative paths work only when the
 * injected HttpClient has a BaseAddress.
 */
using System.Net.Http.Json;
using ValdeRo.Config;

namespace zalledor.Services.Mcp;

public class DiskoMcpClient
{
    private readonly HttpClient _Client;

    public DiskoMcpClient(HttpClient httpClient)
    {
        _Client = httpClient;
    }

    public async Task<ProjectContextResponse> GetProjectContext(ShortcutParameter shortcut, ProjectContextRequest request)
    {
        // GetFromJsonAsync throws HttpRequestException on a non-success status and returns null
        // when the body is JSON null.
        var resp = await _Client.GetFromJsonAsync<ProjectContextResponse>($"context/{shortcut.Value}{request.ToQueryString()}");
        return resp;
    }

    public async Task<byte[]> GetVisualCanvasContext(ShortcutParameter shortcut, VisualCanvasContextRequest request)
    {
        using var response = await _Client.GetAsync($"context/{shortcut.Value}/canvas-visual{request.ToQueryString()}");
        // 204 No Content is treated as nothing to show and yields null before
        // EnsureSuccessStatusCode runs; that call throws for any other failure status.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();

        var bytes = await response.Content.ReadAsByteArrayAsync();

        return bytes;
    }
    
    public async Task<(byte[] Bytes, string ContentType)> GetVisualDocumentContext(ShortcutParameter shortcut, string filename)
    {
        // The filename is escaped before it is put into the query string.
        using var response = await _Client.GetAsync($"context/{shortcut.Value}/document-visual?filename={Uri.EscapeDataString(filename ?? string.Empty)}");
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return (null, null);
        }
        response.EnsureSuccessStatusCode();

        var bytes = await response.Content.ReadAsByteArrayAsync();
        // MediaType is null when the response has no Content-Type header; the caller supplies a
        // default.
        var contentType = response.Content?.Headers?.ContentType?.MediaType;

        return (bytes, contentType);
    }
}
