namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Letter casing applied to a run.
    /// </summary>
    internal enum TextTransform {
        None,
        Uppercase,
        Lowercase,
    }
}
