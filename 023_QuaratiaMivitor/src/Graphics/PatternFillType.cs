namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// How a pattern image repeats or stretches over the fill area.
    /// </summary>
    internal enum PatternFillType {
        None,
        Repeat,
        RepeatX,
        RepeatY,
        Stretch,
        StretchContain,
        StretchCover,
    }
}
