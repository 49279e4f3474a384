namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Whether a blur applies to the layer itself (Widget is the same value) or to the backdrop
    /// behind it.
    /// </summary>
    internal enum BlurType {
        Layer,
        Backdrop,
        Widget = Layer,
    }
}
