namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Numeric font widths; the number is passed through to the document's font stretch.
    /// </summary>
    internal enum FontStretch {
        UltraCondensed = 1,
        ExtraCondensed = 2,
        Condensed = 3,
        SemiCondensed = 4,
        Normal = 5,
        SemiExpanded = 6,
        Expanded = 7,
        ExtraExpanded = 8,
        UltraExpanded = 9,
    }
}
