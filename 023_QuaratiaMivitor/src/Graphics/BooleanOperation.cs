namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// How a vector shape combines with the shapes before it in a layer.
    /// </summary>
    internal enum BooleanOperation {
        None,
        Union,
        Subtract,
        Intersect,
        Difference,
    }
}
