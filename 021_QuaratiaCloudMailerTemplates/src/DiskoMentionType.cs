namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Kind of item a mention refers to; the mention text helper ignores it.
    /// </summary>
    public enum DiskoMentionType
    {
        Document = 0,
        DiagramObject = 1,
    }
}
