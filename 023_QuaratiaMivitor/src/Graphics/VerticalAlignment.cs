namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Vertical placement of text or a pattern image.
    /// </summary>
    internal enum VerticalAlignment {
        Top,
        Center,
        Bottom,
    }
}
