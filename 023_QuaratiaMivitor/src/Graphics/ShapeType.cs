namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete shape of a Shape item; the JSON carries it as a number.
    /// </summary>
    internal enum ShapeType {
        Rect,
        Ellipse,
        Path,
        Line,
        Image,
        Symbol,
    }
}
