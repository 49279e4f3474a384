/*
 * Holds the fixed text and request shapes behind an MCP server that gives agents read-only access
 * to whiteboard and document projects. McpMetadata supplies the server's version, icon,
 * description, agent instructions and per-tool descriptions. The two request records turn their
 * optional Guid and int values into URL query strings through QueryBuilder, and
 * ProjectContextResponse pairs the canvas and document results. The tool descriptions set a call
 * order: an agent first fetches project context from a link, then uses the project ID, token or
 * filename from that result to request images.
 */
using ValdeRo.Config;
using Microsoft.AspNetCore.Http;

namespace zalledor.Services.Mcp;

/// <summary>
/// The const members are compile-time constants, so any assembly that uses them embeds their text
/// when it is built. MCP_VERSION and ICON are static fields, so their values are read from this
/// class at run time.
/// </summary>
public static class McpMetadata
{
  /// <summary>
  /// Kept as a string rather than a parsed version, so whatever text is here is what readers of the
  /// field get.
  /// </summary>
  public static string MCP_VERSION = "1.0.0";
  /// <summary>
  /// A data URI with a base64-encoded SVG payload, so it can serve directly as an image source
  /// without hosting a separate file.
  /// </summary>
  public static string ICON = "data:image/svg+xml;base64,PHN2ZyB3aWR0aD0iMzAwIiBoZWlnaHQ9IjMwMCIgdmlld0JveD0iMCAwIDMwMCAzMDAiIGZpbGw9Im5vbmUiIHhtbG5zPSJodHRwOi8vd3d3LnczLm9yZy8yMDAwL3N2ZyI+CjxyZWN0IHdpZHRoPSIzMDAiIGhlaWdodD0iMzAwIiBmaWxsPSJ3aGl0ZSIvPgo8ZyBjbGlwLXBhdGg9InVybCgjY2xpcDBfMTgzMjVfMjMxMjYpIj4KPHBhdGggZmlsbC1ydWxlPSJldmVub2RkIiBjbGlwLXJ1bGU9ImV2ZW5vZGQiIGQ9Ik0yNDIuOTY1IDEyMi45MDdDMjMzLjY3MSAxMjIuOTA3IDIyOC40MiAxMjQuNjk5IDIyNS40MDUgMTI4Ljg5OEMyMjIuMjU2IDEzMy4yODMgMjIxLjYyMiAxNDAuMjA1IDIyMS42MjIgMTQ5Ljk1NEMyMjEuNjIyIDE2OS4wOTMgMjI0LjU4OCAxNzcuMDk0IDI0Mi45NjUgMTc3LjA5NEMyNDUuMTcyIDE3Ny4wOTQgMjUyLjcxNyAxNzcuMDUyIDI1Ny4xMjIgMTc2LjUxNUMyNTguODM1IDE3Ni4yMzEgMjU5LjYwMyAxNzQuOTIxIDI1OS42MDMgMTczLjc0OVYxNzEuNjM1QzI1OS42MDMgMTY5Ljk5IDI1OC4zNTggMTY4Ljc0OSAyNTYuNzA2IDE2OC43NDlIMjQyLjk2NEMyMzIuNTk2IDE2OC43NDkgMjMwLjcyNiAxNjYuMzA5IDIzMC40NjEgMTUyLjQzNlYxNDcuOTQ1QzIzMC41NDkgMTMzLjc0OSAyMzIuNDE5IDEzMS4yNTIgMjQyLjk2NSAxMzEuMjUyQzI1Mi42OSAxMzEuMjUyIDI1NC41NTUgMTMzLjQ2OCAyNTQuODc4IDE0NS45NjZIMjM5LjQyNlYxNTQuNDAzSDI1OS43NUMyNjMuNzUzIDE1NC40MDMgMjYzLjc1MyAxNTEuNjA4IDI2My43NTMgMTUwLjY5VjE0Ny45OTZDMjYzLjQ2MyAxMjguNTM1IDI1OC44IDEyMi45MDcgMjQyLjk2NSAxMjIuOTA3Wk0yMTYuMjAzIDEyMy42NTFMMjE1Ljk4MiAxMjMuNTkzQzIxNC4wODkgMTIzLjE5NiAyMDguOTE3IDEyMi45MDcgMjA2LjM1MiAxMjIuOTA3QzE5Ny4yNzcgMTIyLjkwNyAxOTIuNDggMTI2LjcwMSAxOTIuNDggMTMzLjg3OVYxNzMuODRDMTkyLjQ4IDE3NS40ODUgMTkzLjYzMyAxNzYuNjM0IDE5NS4yODUgMTc2LjYzNEgxOTguNTEzQzIwMC4xNjUgMTc2LjYzNCAyMDEuMzE4IDE3NS40ODUgMjAxLjMxOCAxNzMuODRWMTM0LjYxMkMyMDEuMzE4IDEzMi44NDEgMjAxLjc2NyAxMzEuMjUyIDIwNy4xODMgMTMxLjI1MkwyMTUuMjAxIDEzMS4yNDZDMjE1Ljk4NiAxMzEuMzM5IDIxNi43MzUgMTMxLjEyMiAyMTcuMzEyIDEzMC42MzRDMjE3Ljk0MiAxMzAuMTA0IDIxOC4yODggMTI5LjMzMSAyMTguMjg4IDEyOC40NThWMTI2LjQzN0MyMTguMjg4IDEyNS4xMSAyMTcuNTI4IDEyNC4wOTUgMjE2LjIwMyAxMjMuNjUxWk0xNzcuNDQ0IDEyMy41NTFIMTc0LjIxNkMxNzIuNTY1IDEyMy41NTEgMTcxLjQxMSAxMjQuNyAxNzEuNDExIDEyNi4zNDVWMTY4Ljc0OUgxNTcuOTg1QzE0OS42OCAxNjguNzQ5IDE0Ni4zMTEgMTY4LjIyMiAxNDYuMzExIDE1NS4wMDdWMTI2LjM0NUMxNDYuMzExIDEyNC43IDE0NS4xNTcgMTIzLjU1MSAxNDMuNTA2IDEyMy41NTFIMTQwLjM2OUMxMzguNzE4IDEyMy41NTEgMTM3LjQ3MiAxMjQuNzUyIDEzNy40NzIgMTI2LjM0NVYxNTUuMDA3QzEzNy40NzIgMTczLjc4OCAxNDQuMjk1IDE3Ny4wOTQgMTU4LjYzIDE3Ny4wOTRDMTYzLjc4NyAxNzcuMDk0IDE3MC44NSAxNzcuMDk0IDE3Ny41ODUgMTc2LjE0N0wxNzcuNzQxIDE3Ni4xMTVDMTc5LjQwNSAxNzUuNzAxIDE4MC4yNDkgMTc0Ljc1IDE4MC4yNDkgMTczLjI4OVYxMjYuMzQ1QzE4MC4yNDkgMTI0LjcgMTc5LjA5NSAxMjMuNTUxIDE3Ny40NDQgMTIzLjU1MVoiIGZpbGw9IiMyNzI3MjciLz4KPHBhdGggZmlsbC1ydWxlPSJldmVub2RkIiBjbGlwLXJ1bGU9ImV2ZW5vZGQiIGQ9Ik0xMjcuNTE0IDEyNC44NjNDMTI3LjEgMTIzLjk4NCAxMjYuMjExIDEyMy40NTkgMTI1LjEzOCAxMjMuNDU5SDEyMC45ODhDMTE5Ljc4MyAxMjMuNDU5IDExOC44ODIgMTIzLjk0NCAxMTguNDA3IDEyNC44MTZMMTEyLjI1NyAxMzMuNzg4TDExNy42NDEgMTQxLjEzOUwxMjcuMDQxIDEyNy42NzZDMTI4LjA3MyAxMjYuNDI1IDEyNy43MTYgMTI1LjI5MiAxMjcuNTE0IDEyNC44NjNaIiBmaWxsPSIjNzRCQjExIi8+CjxwYXRoIGZpbGwtcnVsZT0iZXZlbm9kZCIgY2xpcC1ydWxlPSJldmVub2RkIiBkPSJNOTUuMDkxMSAxMjQuNzE0TDk1LjA4NTcgMTI0LjcwNkM5NC4xNDgxIDEyMy40NTggOTIuOTAwNyAxMjMuNDU4IDkyLjQ5MDYgMTIzLjQ1OEg4OC40MzE4Qzg3LjM5MTkgMTIzLjQ1OCA4Ni41NDA0IDEyMy45MzUgODYuMDk1NyAxMjQuNzY2Qzg1LjYzODEgMTI1LjYxNyA4NS43MzUgMTI2LjYzOSA4Ni4zNjgyIDEyNy41ODZMMTAxLjQwNCAxNDguMzk2TDg0LjExNDEgMTcyLjQ3M0M4My41MSAxNzMuMzc5IDgzLjQyNTMgMTc0LjM4NSA4My44ODE1IDE3NS4yMzVDODQuMzI5IDE3Ni4wNjYgODUuMTgxMSAxNzYuNTQyIDg2LjIxOSAxNzYuNTQySDkwLjM2OEM5MS40MzUxIDE3Ni41NDIgOTIuMzczMyAxNzUuOTg5IDkyLjg0MjQgMTc1LjExOEwxMTIuMTk1IDE0OC40OTJMOTUuMDkxMSAxMjQuNzE0WiIgZmlsbD0iIzAwOUNEOSIvPgo8cGF0aCBmaWxsLXJ1bGU9ImV2ZW5vZGQiIGNsaXAtcnVsZT0iZXZlbm9kZCIgZD0iTTEyOS41NzkgMTcyLjY4NEwxMTcuNTE2IDE1Ni4xNTVMMTEyLjIwOSAxNjMuNDU4TDEyMS43NDkgMTc2LjE3TDEyMS45OTcgMTc2LjI3OUMxMjIuMzc2IDE3Ni40NDggMTIyLjc4NiAxNzYuNTM4IDEyMy4yMDEgMTc2LjU0MUgxMjcuMjU4QzEyOC4yMzggMTc2LjU0MSAxMjkuMDcgMTc2LjEwNyAxMjkuNTQxIDE3NS4zNDdDMTMwLjAyNCAxNzQuNTY5IDEzMC4wMzggMTczLjU5OSAxMjkuNTc5IDE3Mi42ODRaIiBmaWxsPSIjRUIyMDg0Ii8+CjxwYXRoIGZpbGwtcnVsZT0iZXZlbm9kZCIgY2xpcC1ydWxlPSJldmVub2RkIiBkPSJNNjguMTU2MiAxNTQuMDM1VjE2OC4wNzJDNjQuMDQ3OSAxNjguNzAxIDU3Ljc4NTggMTY4Ljg0MSA1NS42NTE3IDE2OC44NDFDNDYuMjEwOCAxNjguODQxIDQ1LjE3NjMgMTY2LjI2NSA0NS4xNzYzIDE2MC43OTZDNDUuMTc2MyAxNTUuNjc3IDQ3LjA5NDggMTU0LjAzNCA1My4wNjk1IDE1NC4wMzRMNjguMTU2MiAxNTQuMDM1Wk01NS4xOTA3IDEyMi45MDdDNTIuMjczNiAxMjIuOTA3IDQ4LjI5NTUgMTIyLjk4MyA0My4zNDU5IDEyMy41NzdMNDMuMTIyMiAxMjMuNjI2QzQxLjY4MDIgMTI0LjAzNiA0MC45NTAxIDEyNC45ODEgNDAuOTUwMSAxMjYuNDM3VjEyOC40NThDNDAuOTUwMSAxMzAuMTgxIDQyLjAyNDYgMTMxLjI1MiA0My43NTQ3IDEzMS4yNTJINTUuMTkxNEM2NC4zOTk3IDEzMS4yNTIgNjguMTU2MiAxMzMuNzQyIDY4LjE1NjIgMTM5Ljg0OFYxNDUuNzgySDUzLjA2OTVDNDEuMjc4MiAxNDUuNzgyIDM2LjI0NjYgMTUwLjI3MiAzNi4yNDY2IDE2MC43OTVDMzYuMjQ2NiAxNzIuNTIzIDQxLjQ1NDUgMTc3LjA5MyA1NC44MjE5IDE3Ny4wOTNDNjAuMjM2NiAxNzcuMDkzIDcwLjIwMzUgMTc2LjY3MyA3My44ODc0IDE3NS41NTJDNzYuOTkzNyAxNzQuNjkxIDc2Ljk5MzcgMTcyLjMyMiA3Ni45OTM3IDE3MS41NDNWMTM5LjI5OEM3Ni45OTM3IDEyOC4yNjkgNjkuODYxOCAxMjIuOTA3IDU1LjE5MTQgMTIyLjkwN0g1NS4xOTA3WiIgZmlsbD0iIzI3MjcyNyIvPgo8L2c+CjxkZWZzPgo8Y2xpcFBhdGggaWQ9ImNsaXAwXzE4MzI1XzIzMTI2Ij4KPHJlY3Qgd2lkdGg9IjIyNy41MDYiIGhlaWdodD0iNjQuNzgxNSIgZmlsbD0id2hpdGUiIHRyYW5zZm9ybT0idHJhbnNsYXRlKDM2LjI0NjYgMTE3LjYwOSkiLz4KPC9jbGlwUGF0aD4KPC9kZWZzPgo8L3N2Zz4K";

  /// <summary>
  /// Its wording says read-only, which matches the request records below: they only carry
  /// identifiers and limits and no content to write.
  /// </summary>
  public const string SERVER_DESCRIPTION = "Gives agents read-only access to Whiteboard and Document projects on Quaratia Cloud.";

  /// <summary>
  /// A raw string literal whose closing quotes sit at column zero, so no indentation is stripped;
  /// the newlines right after the opening quotes and right before the closing quotes are not part
  /// of the value. The text is markdown meant for agents. It names the tools get_context_from_link
  /// and get_visual_document_context, so renaming a tool means editing this text and the
  /// descriptions below to match. Its scoping rules also say a node ID yields only Document context
  /// and an object ID only Canvas context.
  /// </summary>
  public const string INSTRUCTIONS = """
# Quaratia Whiteboards — MCP Server Instructions

## Product Overview

Quaratia Whiteboards is a collaborative product design tool used by product managers, UX designers, and business analysts to scope, specify, and design software. Projects live in Quaratia Cloud and support real-time multiplayer collaboration.

## Project Structure

Each project has a **title** and optional **subtitle** (description), plus one or both of two content scopes.

### Accessing a Project

To provide project context to an agent, a user pastes the full URL of a Whiteboard or Document project. The project must be publicly accessible — its "Anyone with the link" permission (under the Share button in the Whiteboard UI) must be set to "Can view" or "Can edit". Projects without public link access cannot be used as agent context.

### URL Scoping

A project URL may optionally include a **node ID** (pointing to a specific block in the Document) or an **object ID** (pointing to a specific object on the Canvas). When present, the returned context is scoped to that element and its children only:

- **Document node ID:** Only Document context is returned, rooted at the specified node. Sibling and ancestor nodes are excluded. No Canvas context is returned unless the Document node's scope includes a Canvas Section Link.
- **Canvas object ID:** Only Canvas context is returned, rooted at the specified object. The rendered image is also scoped to that object and its children. No Document context is returned.

### Document Scope

A structured, text-based editor for written content. Typical content includes product requirements documents (PRDs), feature specifications, meeting agendas, goals, checklists, and knowledge base articles. The editor supports headings, tables, callouts, code blocks, embeds, and other block-level elements.

**MCP representation:** The Document is returned as a simplified markdown dialect. Block structure (headings, lists, tables, callouts) is preserved. Low-signal inline styling (e.g., text color) is stripped. Interpret the markdown as a faithful representation of the Document's semantic structure and textual content.

#### Section Links

A Section is a container object in the Canvas that can hold other objects. The Document may reference Sections in the Canvas via a Section Link block. If a Document node is specified in the user-provided URL and the resulting context includes one or more Section Links, visual and text context for the associated Sections will be included in the returned context.

#### Media Links

The Document may contain file-based or external media. These node types are included in the markdown in the format `![file-media: node-id](filename)` or `![external-media](url)`.
The content for a file-based media node can be retrieved via the get_visual_document_context tool.
The content for an external media node can be retrieved by accessing the url.

### Canvas Scope

A free-form visual Whiteboard for diagrams, sketches, UI mockups, user journey maps, flow diagrams, sticky notes, screenshots, and other spatial content. Objects on the Canvas can include shapes, connectors, images, text labels, and styled UI elements with pixel-level positioning.

**MCP representation:** The Canvas is returned as a json object containing:
1. **A visual context token** that may be used to request an image of the full Canvas or of a specific object, preserving spatial layout, visual relationships, and styling.
2. **A flat map of Canvas objects**, each with metadata, text, and the object's parent and children, if any. The map is keyed on the object IDs for easy traversal. The map is flattened--it includes all objects within scope and does not represent object hierarchy directly.  The metadata does not encode spatial position--use the rendered image to understand layout and relationships. Use the extracted text for searchable/parseable access to textual content.
3. **An array of flow diagram connectors**, which may be anchored on none, one, or two Canvas objects.
4. **A list of root object IDs**. These are the objects at the root of the Canvas scope. 

### Side-by-Side Projects

When a project contains both a Document and a Canvas, they are displayed side-by-side in the application and are typically semantically related. For example, the Document might specify a feature's requirements while the Canvas diagrams its architecture or user flows. Treat both scopes as complementary views of the same project intent.

## Common Use Cases

- **Product specification:** Documenting requirements, acceptance criteria, and goals in the Document scope; diagramming user flows, wireframes, or system architecture on the Canvas.
- **Brainstorming and ideation:** Capturing ideas with sticky notes and sketches on the Canvas; organizing agendas and action items in the Document.
- **Design review:** Annotating UI mockups or screenshots on the Canvas; tracking feedback and decisions in the Document.
- **Process mapping:** Visualizing workflows with shapes and connectors on the Canvas; documenting process steps and ownership in the Document.

## Interpreting Project Context

- The project **title** and **subtitle** are the highest-signal summary of the project's purpose.
- When both scopes are present, the Document generally provides structured intent (the "what" and "why") while the Canvas provides visual representation (the "how it looks" or "how it flows").
- Canvas text extraction is lossy. If a question depends on spatial relationships, object grouping, or visual layout, rely on the rendered image rather than the json context.
- Document markdown is high-fidelity for text content but does not include inline styling details. Absence of styling information does not imply the original Document is unstyled.
""";

  /// <summary>
  /// Tells the agent that the URL alone decides the scope. A link to a node or object narrows the
  /// result, and a plain project link returns the whole project.
  /// </summary>
  public const string CONTEXT_DESCRIPTION =
"""
Get context from a user-provided project URL.
If the URL includes a link to a node in the Document or an object in the Canvas, the context will be scoped to that node or object rather than the whole project. 
""";

  /// <summary>
  /// Sets a required order: the visual token comes only from an earlier context call. The optional
  /// object ID narrows the image. This mirrors VisualCanvasContextRequest below, where Token is
  /// required and ObjectId is nullable.
  /// </summary>
  public const string CANVAS_VISUAL_CONTEXT_DESCRIPTION =
"""
Get an image of a Canvas object or the full Canvas.
First call get_context_from_link to obtain a Canvas context object, which will include the project ID, a token for visual context, and an array of canvas objects.
An agent may specify an object ID from the objects in the Canvas context to narrow the visual context to the specified object.
""";

  /// <summary>
  /// Points the agent at the filename inside the `![file-media: node-id](filename)` markup
  /// described in INSTRUCTIONS. That filename is the key for fetching the media, so context must be
  /// fetched before this tool is useful.
  /// </summary>
  public const string DOCUMENT_VISUAL_CANVAS_DESCRIPTION =
"""
Retrieve a file-based media node's content
First call get_context_from_link to obtain a Document context object, which will include the project ID and any file-based meida nodes present in the document.
Use the filename included in the file-media node to retrieve the image associated with the node.
""";
}
/// <summary>
/// All three parameters are nullable, and each one that is null is left out of the query instead of
/// being sent empty.
/// </summary>
public record ProjectContextRequest(Guid? NodeId, Guid? ObjectId, int? TokenLimit)
{
  /// <summary>
  /// Builds the query by adding only the parameters that have values, in a fixed order. Example:
  /// NodeId set, ObjectId null, TokenLimit 4000 gives "?NodeId=&lt;guid&gt;&amp;TokenLimit=4000".
  /// If all three are null, nothing is added and the result is an empty QueryString with no leading
  /// "?".
  /// </summary>
  public QueryString ToQueryString() {
    // QueryBuilder keeps pairs in insertion order and URL-encodes keys and values when it renders
    // them, so the order of the checks below is the order in the output.
    var query = new Microsoft.AspNetCore.Http.Extensions.QueryBuilder();
    if (NodeId.HasValue) {
      // Guid.ToString() with no format gives the hyphenated 36-character form, for example
      // 8-4-4-4-12 hex digits.
      query.Add("NodeId", NodeId.Value.ToString());
    }
    if (ObjectId.HasValue) {
      // Checked separately from NodeId, so a request can carry both IDs at once; nothing here
      // forbids that combination.
      query.Add("ObjectId", ObjectId.Value.ToString());
    }
    if (TokenLimit.HasValue) {
      // The key names are literal strings spelled like the property names, so renaming a property
      // does not change what is sent.
      query.Add("TokenLimit", TokenLimit.Value.ToString());
    }
    return query.ToQueryString();
  }
}
/// <summary>
/// Carries both scopes side by side as read-only lists, so one response can hold canvas results,
/// document results or both for a project.
/// </summary>
public record ProjectContextResponse(IReadOnlyList<CanvasContext> CanvasContext,
                                     IReadOnlyList<DocumentContext> DocumentContext);

/// <summary>
/// Token is a non-nullable Guid, so every rendered query includes it. ObjectId is the only optional
/// part.
/// </summary>
public record VisualCanvasContextRequest(Guid Token, Guid? ObjectId)
{
  /// <summary>
  /// Token always comes first and ObjectId follows when present. Example: with an object ID the
  /// result is "?Token=&lt;guid&gt;&amp;ObjectId=&lt;guid&gt;", and without one it is just
  /// "?Token=&lt;guid&gt;".
  /// </summary>
  public QueryString ToQueryString() {
    // The collection initializer calls Add for the Token pair as soon as the builder is created,
    // before the ObjectId check runs.
    var query = new Microsoft.AspNetCore.Http.Extensions.QueryBuilder
    {
      { "Token", Token.ToString() }
    };
    // Per CANVAS_VISUAL_CONTEXT_DESCRIPTION, leaving the object ID out asks for an image of the
    // full Canvas rather than of one object.
    if (ObjectId.HasValue) {
      query.Add("ObjectId", ObjectId.Value.ToString());
    }
    // Unlike ProjectContextRequest, this query is never empty, because Token is always present.
    return query.ToQueryString();
  }
}
