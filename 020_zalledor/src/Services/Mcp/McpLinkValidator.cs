/*
 * Checks whether a share link may be used by an agent. ParseUrl matches the URL's host against a
 * fixed domain list and its path against app/project/{shortcut}, then loads the shortcut record
 * through a read session. It then requires an online file type and public link access, and returns
 * either a Success or a Failure result. AllowsContext and AllowsVisualContext repeat the type and
 * access checks for an already parsed shortcut, and the visual check accepts whiteboards only. An
 * optional node or object id from the query string is carried along in ProjectScopeInfo.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.WebUtilities;
using NHibernate;
using System.Diagnostics.CodeAnalysis;

namespace zalledor.Services.Mcp;

public class McpLinkValidator
{
    public McpLinkValidator(Utils.DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }
    private readonly Utils.DbSessionManager _DbSessionManager;

    private static readonly string[] _SupportedDomains =
    {
        "cloud-share.example",
        "*.cloud-share.example",
        "cloud-share-test.example",
        "*.cloud-share-test.example",
        "dev-share.corp-share.example",
        "*.dev-share.corp-share.example",
    };

    public McpLinkResult ParseUrl(string url)
    {
        var projectInfo = Parse(url);
        if(projectInfo is null)
        {
            return new McpLinkResult.Failure("The provided url is not a valid Quaratia Whiteboard link.");
        }
        // The checks run in order and the first one that fails sets the message, so a link whose
        // type is not online and which is also private reports only the type error.
        if(ShortcutFunctions.Online(projectInfo.Shortcut.Type) == false)
        {
            return new McpLinkResult.Failure("Only Quaratia Whiteboards and Documents support agent use.");
        }
        if(ShortcutFunctions.IsPublic(projectInfo.Shortcut.LinkAccess) == false)
        {
            return new McpLinkResult.Failure("Only public links are supported for agent use.");
        }

        return new McpLinkResult.Success(projectInfo);
    }

    /// <summary>
    /// The exact FileType.Whiteboard comparison is stricter than the Online check that
    /// AllowsContext uses, so documents pass AllowsContext but fail here.
    /// </summary>
    public bool AllowsVisualContext(ShortcutParameter shortcut, [NotNullWhen(false)] out string? error)
    {
        var session = _DbSessionManager.CurrentRead();
        var dbShortcut = ShortcutKey.GetFromShortcut(shortcut, session);

        if (dbShortcut.Type != FileType.Whiteboard)
        {
            error = "Only Quaratia Whiteboards support visual context.";
            return false;
        }

        if (ShortcutFunctions.IsPublic(dbShortcut.LinkAccess) == false)
        {
            error = "Only public links are supported for agent use.";
            return false;
        }

        error = null;
        return true;
    }
    public bool AllowsContext(ShortcutParameter shortcut, [NotNullWhen(false)] out string? error)
    {
        var session = _DbSessionManager.CurrentRead();
        var dbShortcut = ShortcutKey.GetFromShortcut(shortcut, session);

        if (ShortcutFunctions.Online(dbShortcut.Type) == false)
        {
            error = "Only Quaratia Whiteboards and Documents support visual context.";
            return false;
        }

        if (ShortcutFunctions.IsPublic(dbShortcut.LinkAccess) == false)
        {
            error = "Only public links are supported for agent use.";
            return false;
        }

        error = null;
        return true;
    }

    private ProjectScopeInfo? Parse(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        // A "*." entry matches by suffix including the dot, so "a.cloud-share.example" passes but
        // the bare host does not, which is why each bare host is listed separately.
        if (!_SupportedDomains.Any(domain => domain.StartsWith("*.")
                ? uri.Host.EndsWith(domain.Substring(1), StringComparison.OrdinalIgnoreCase)
                : string.Equals(uri.Host, domain, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // Trimming slashes first makes "/app/project/abc/" split into exactly app, project and
        // abc; an empty path gives one empty segment and is rejected.
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (!IsValidProjectLink(segments))
        {
            return null;
        }

        // Index 2 exists because IsValidProjectLink has just confirmed exactly three segments.
        var shortcutSegment = segments[2];
        if (!ShortcutParameter.TryParse(shortcutSegment, out var shortcut))
        {
            return null;
        }
        var session = _DbSessionManager.CurrentRead();
        var dbShortcut = ShortcutKey.GetFromShortcut(shortcut, session);
        // A shortcut that parses but has no stored record is treated as an invalid link.
        if (dbShortcut is null)
        {
            return null;
        }

        Guid? nodeId = null;
        Guid? objectId = null;

        var query = QueryHelpers.ParseQuery(uri.Query);
        // The node key wins: if it is present, object is never read, even when the node value
        // fails to parse. A value that does not parse leaves its id null and does not reject the
        // link.
        if (query.TryGetValue("node", out var nodeValues))
        {
            var rawNode = nodeValues.FirstOrDefault();
            if (Guid.TryParse(rawNode, out var parsedNode))
            {
                nodeId = parsedNode;
            }
        }
        else if (query.TryGetValue("object", out var objectValues))
        {
            var rawObject = objectValues.FirstOrDefault();
            if (Guid.TryParse(rawObject, out var parsedObject))
            {
                objectId = parsedObject;
            }
        }
        return new ProjectScopeInfo(dbShortcut, nodeId, objectId);
    }

    /// <summary>
    /// The first two segments are compared case-insensitively, so "/App/Project/x" also passes.
    /// </summary>
    private static bool IsValidProjectLink(string[] pathSegments)
    {
        return pathSegments.Length == 3
            && string.Equals(pathSegments[0], "app", StringComparison.OrdinalIgnoreCase)
            && string.Equals(pathSegments[1], "project", StringComparison.OrdinalIgnoreCase);
    }
}

public abstract record McpLinkResult
{
    /// <summary>
    /// The private constructor means only the two nested records can derive from this type.
    /// </summary>
    private McpLinkResult() { }

    public sealed record class Success(ProjectScopeInfo LinkInfo) : McpLinkResult;
    public sealed record class Failure(string Error) : McpLinkResult;
}

/// <summary>
/// Parse sets at most one of NodeId and ObjectId.
/// </summary>
public record class ProjectScopeInfo(ShortcutKey Shortcut, Guid? NodeId, Guid? ObjectId);
