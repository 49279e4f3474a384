/*
 * Holds a single mutable option flag and no other state.
 */
namespace Quaratia.Mivitor.MivitorToRP;

internal class IntermediateFormatConverterOptions
{
    /// <summary>
    /// Defaults to false when never set.
    /// </summary>
    public bool ImportArtboardsAsLayers { get; set; }
}
