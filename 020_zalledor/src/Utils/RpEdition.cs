namespace zalledor.Utils
{
    /// <summary>
    /// The edition of Quaratia RP that last saved a document, as its DesignDocument stores it under
    /// SavedEdition. Only the enterprise edition is told apart here.
    /// </summary>
    public enum RpEdition
    {
        Unknown = 0,
        Enterprise = 1,
    }
}
