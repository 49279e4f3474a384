namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Horizontal alignment of a paragraph.
    /// </summary>
    internal enum StringHorizontalAlignment {
        Left,
        Right,
        Center,
        Justified,
    }
}
