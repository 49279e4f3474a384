namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete kind of a path segment.
    /// </summary>
    internal enum PathDataType {
        Arc,
        Bezier,
        Line,
    }
}
