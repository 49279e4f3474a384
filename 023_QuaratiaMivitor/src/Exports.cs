/*
 * Converts a JSON string into objects inside an existing diagram, with artboards imported as
 * layers.
 */
namespace Quaratia.Mivitor {
  using Quaratia.Platform.ObjectPersistanceContext;
  using Quaratia.DocumentModel;

  /// <summary>
  /// Entry point for calling from C#
  /// </summary>
  public static class Exports {
    public static Diagram AddObjectsFromJson(
      string json,
      Diagram diagram,
      IPackageCacheService cacheService)
    {
      var options = new IntermediateFormatConverterOptions { ImportArtboardsAsLayers = true };
      // The conversion writes into the passed diagram itself, so the caller gets its own instance
      // back.
      IntermediateFormat.Convert(json, diagram, options);
      return diagram;
    }
  }
}
