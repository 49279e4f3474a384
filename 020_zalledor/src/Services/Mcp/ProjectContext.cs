/*
 * Immutable records that describe a project as context: its title, canvases and markdown
 * documents. Each canvas indexes its objects by id and lists its root ids and connectors. Objects,
 * connectors and document section links refer to one another by Guid rather than by object
 * reference.
 */
namespace zalledor.Services.Mcp;

using System;
using System.Collections.Generic;

public record ProjectContext(
  string ProjectId,
  string Title,
  string? Subtitle,
  IReadOnlyList<CanvasContext> CanvasContext,
  IReadOnlyList<DocumentContext> DocumentContext );

public record DocumentContext(
  string Markdown,
  IReadOnlyList<Guid> CanvasSectionLinks,
  Guid? NodeId );

public record CanvasContext(
  Guid VisualContextToken,
  IReadOnlyDictionary<Guid, CanvasObjectContext> Objects,
  IReadOnlyList<ConnectorContext> Connectors,
  IReadOnlyList<Guid> RootObjectIds );

public record CanvasObjectContext(
  Guid ObjectId,
  string Type,
  string Name,
  string? Text,
  IReadOnlyList<Guid> ChildIds,
  Guid? ParentId );

public record ConnectorContext(
  Guid ObjectId,
  string Name,
  string? Text,
  Guid? FromId,
  Guid? ToId,
  Guid? ParentId );
