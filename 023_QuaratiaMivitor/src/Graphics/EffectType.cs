namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Concrete kind of an effect.
    /// </summary>
    internal enum EffectType {
        Blur,
        Shadow,
    }
}
