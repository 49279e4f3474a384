namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Where a new node goes among its parent's children when no node to insert after is given.
    /// Start is 0 and so the default.
    /// </summary>
    public enum InsertLocation
    {
        Start = 0,
        End = 1,
    }
}
