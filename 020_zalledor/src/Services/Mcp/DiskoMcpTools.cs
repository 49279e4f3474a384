/*
 * Exposes three MCP server tools that fetch project context. The link tool parses a user URL
 * through McpLinkValidator and returns text context. The two visual tools take a project id, check
 * access and return image or file bytes as DataContent. All fetches go through DiskoMcpClient, and
 * each tool reports to AnalyticsService only after its fetch succeeds, so failed calls leave no
 * record. Rejections are raised as McpException with a message.
 */
using System.ComponentModel;
using zalledor.Utils;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.Extensions.AI;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace zalledor.Services.Mcp;

public class DiskoMcpTools
{
    private readonly DiskoMcpClient _DiskoMcpClient;
    private readonly McpLinkValidator _Validator;
    private readonly DbSessionManager _DbSessionManager;
    private readonly AnalyticsService _AnalyticsService;

    public DiskoMcpTools(DiskoMcpClient diskoMcpClient, McpLinkValidator validator, DbSessionManager dbSessionManager, AnalyticsService analyticsService)
    {
        _DiskoMcpClient = diskoMcpClient;
        _Validator = validator;
        _DbSessionManager = dbSessionManager;
        _AnalyticsService = analyticsService;
    }

    [McpServerTool(
        Title = "Get text context and a link to visual canvas context for a Whiteboard or Document",
        OpenWorld = false,
        ReadOnly = true,
        Idempotent = false,
        Destructive = false
    ), Description(
        """
        Get context from a user-provided project URL.
        If the URL includes a link to a node in the Document or an object in the Canvas, the context will be scoped to that node or object rather than the whole project. 
        """
    )]
    public async Task<ProjectContext> GetContextFromLink(string projectLink)
    {
        var parsedLinkResult = _Validator.ParseUrl(projectLink);
        // A Failure surfaces the validator's error text as an McpException; a Success is
        // deconstructed to the parsed scope.
        switch (parsedLinkResult)
        {
            case McpLinkResult.Failure f:
                throw new McpException(f.Error);
            case McpLinkResult.Success(var linkInfo):
            {
                return await GetContextFromLink(linkInfo);
            }
        }
        // This line is reached only if ParseUrl returns a McpLinkResult of a kind other than these
        // two.
        throw new InvalidOperationException();
    }

    private async Task<ProjectContext> GetContextFromLink(ProjectScopeInfo info)
    {
        // NodeId and ObjectId come straight from the parsed link, and TokenLimit is left null.
        var request = new ProjectContextRequest(
            NodeId: info.NodeId,
            ObjectId: info.ObjectId,
            TokenLimit: null
        );
        var shortcut = ShortcutParameter.Parse(info.Shortcut.Shortcut);
        // A null response (a JSON null body) becomes an McpException; HTTP failures propagate from
        // the client as HttpRequestException.
        var context = await _DiskoMcpClient.GetProjectContext(shortcut, request) 
                      ?? throw new McpException("No context found");
        var session = _DbSessionManager.CurrentRead();
        var title = info.Shortcut.Name;
        var subtitle = info.Shortcut.Description;
        await _AnalyticsService.McpToolCalled(null, shortcut, "GetContextFromLink", info.ObjectId, info.NodeId);
        // The title and subtitle come from the shortcut's Name and Description, not from the
        // context response.
        return new ProjectContext(info.Shortcut.Shortcut, title, subtitle, context.CanvasContext, context.DocumentContext);
    }
        
    [McpServerTool(
        Title = "Get visual context from a Whiteboard's canvas",
        OpenWorld = false,
        ReadOnly = true,
        Idempotent = true,
        Destructive = false
    ),Description(
    """
    Get an image of a Canvas object or the full Canvas.
    First call get_context_from_link to obtain a Canvas context object, which will include the project ID, a token for visual context, and an array of canvas objects.
    An agent may specify an object ID from the objects in the Canvas context to narrow the visual context to the specified object.
    """
    )]
    public async Task<DataContent> GetVisualCanvasContext(
        string projectId,
        [Description("Visual context token from Canvas context")]
        Guid visualContextToken,
        [Description("Object ID, from an explicit user request. Only provide if the user has mentioned a specific object in the canvas.")]
        Guid? objectId = null 
    ) 
    {
        // The checks run in this order: parse, then AllowsVisualContext, then the fetch. The first
        // step that fails ends the call with its McpException.
        if (!ShortcutParameter.TryParse(projectId, out var shortcut))
        {
            throw new McpException("This is not a valid project ID");
        }
        if (!_Validator.AllowsVisualContext(shortcut, out var allowError))
        {
            throw new McpException(allowError);
        }
        var request = new VisualCanvasContextRequest(
            Token: visualContextToken,
            ObjectId: objectId 
        );
        // The client returns null on 204 No Content, and that null is turned into this error.
        var bytes = await _DiskoMcpClient.GetVisualCanvasContext(shortcut, request) ?? throw new McpException("No visual context is available.");
        // With objectId set, the name reads "Image of project {shortcut} canvas rooted at object
        // {id}"; without it, the name ends in "full canvas".
        var name = objectId.HasValue
            ? $"Image of project {shortcut} canvas rooted at object {objectId}"
            : $"Image of project {shortcut} full canvas";
        await _AnalyticsService.McpToolCalled(null, shortcut, "GetVisualCanvasContext", objectId);
        // The bytes are labelled image/png without checking the response's content type.
        return new DataContent(bytes, "image/png") { Name = name };
    }
    
    [McpServerTool(
        Title = "Get an image from a Document file-media node",
        OpenWorld = false,
        ReadOnly = true,
        Idempotent = true,
        Destructive = false
    ),Description(
        """
        Retrieve a file-based media node's content
        First call get_context_from_link to obtain a Document context object, which will include the project ID and any file-based meida nodes present in the document.
        Use the filename included in the file-media node to retrieve the image associated with the node.
        """
    )]
    public async Task<DataContent> GetVisualDocumentContext(
        string projectId,
        [Description("Filename from file media node")]
        string filename
    ) 
    {
        if (!ShortcutParameter.TryParse(projectId, out var shortcut))
        {
            throw new McpException("This is not a valid project ID");
        }
        // This tool checks AllowsContext, whereas the canvas tool checks AllowsVisualContext.
        if (!_Validator.AllowsContext(shortcut, out var allowError))
        {
            throw new McpException(allowError);
        }
        // If filename is null, the client sends it as an empty query value.
        var (bytes, contentType) = await _DiskoMcpClient.GetVisualDocumentContext(shortcut, filename);
        if (bytes == null)
        {
            throw new McpException("No visual context is available.");
        }
        await _AnalyticsService.McpToolCalled(null, shortcut, "GetVisualDocumentContext");
        // The type falls back to application/octet-stream when the response had no Content-Type,
        // and the filename also serves as the item name.
        return new DataContent(bytes, contentType ?? "application/octet-stream") { Name = filename };
    }
}
