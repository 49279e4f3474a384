namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete kind of a text inline.
    /// </summary>
    internal enum InlineType {
        Run,
        Span,
    }
}
