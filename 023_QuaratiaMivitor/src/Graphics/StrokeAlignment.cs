namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Where a stroke lies relative to the outline.
    /// </summary>
    internal enum StrokeAlignment {
        Center,
        Inside,
        Outside,
    }
}
