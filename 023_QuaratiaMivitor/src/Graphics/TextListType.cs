namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Kind of list a paragraph belongs to.
    /// </summary>
    internal enum TextListType {
        None,
        Bullet,
    }
}
