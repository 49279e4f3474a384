namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Whether a shadow falls outside the shape (Drop is the same value) or inside it.
    /// </summary>
    internal enum ShadowType {
        Outer,
        Inner,
        Drop = Outer,
    }
}
