namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Routing of a connector between its ends.
    /// </summary>
    internal enum ConnectorType {
        Rounded,
        Sharp,
        Line,
        Curved,
    }
}
