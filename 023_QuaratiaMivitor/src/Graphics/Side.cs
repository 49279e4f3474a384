namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Side of an item a connector end is attached to; None means a free end point.
    /// </summary>
    internal enum Side {
        None,
        Top,
        Right,
        Bottom,
        Left,
    }
}
