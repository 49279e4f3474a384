namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Slant of a run's font.
    /// </summary>
    internal enum FontStyle {
        Normal,
        Oblique,
        Italic,
    }
}
