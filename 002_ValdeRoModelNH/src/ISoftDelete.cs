namespace ValdeRo.Model.NH
{
    /// <summary>
    /// An entity that is marked deleted instead of being removed; DeletedOn is null while it lives.
    /// </summary>
    public interface ISoftDelete
    {
        DateTime? DeletedOn { get; set; }
    }
}
