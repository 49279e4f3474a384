namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete kind of a gradient fill.
    /// </summary>
    internal enum GradientType {
        Linear,
        Radial,
        Angular,
    }
}
