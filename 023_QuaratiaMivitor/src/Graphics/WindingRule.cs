namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Fill rule of an SVG path; Unspecified inherits it.
    /// </summary>
    internal enum WindingRule {
        Unspecified,
        EvenOdd,
        NonZero,
    }
}
