namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// CSS-style numeric weights; the number is passed through to the document's font weight.
    /// </summary>
    internal enum FontWeight {
        Thin = 100,
        ExtraLight = 200,
        Light = 300,
        Normal = 400,
        Medium = 500,
        SemiBold = 600,
        Bold = 700,
        ExtraBold = 800,
        Black = 900,
        ExtraBlack = 950,
    }
}
