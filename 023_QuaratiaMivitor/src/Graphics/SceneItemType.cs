namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete kind of a scene item; the JSON carries it as a number.
    /// </summary>
    internal enum SceneItemType {
        Shape,
        Layer,
        Artboard,
        Connector,
        InlineFrame,
    }
}
