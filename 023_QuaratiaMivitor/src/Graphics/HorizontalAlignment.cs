namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Horizontal placement of a pattern image.
    /// </summary>
    internal enum HorizontalAlignment {
        Left,
        Center,
        Right,
    }
}
