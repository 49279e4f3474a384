namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete kind of a fill; the JSON carries it as a number.
    /// </summary>
    internal enum FillType {
        Solid,
        Gradient,
        Pattern,
    }
}
