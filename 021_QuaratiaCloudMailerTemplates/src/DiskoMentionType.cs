namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Kind of item a mention refers to; the mention text helper ignores it.
    /// </summary>
    public enum DiskoMentionType
    {
        Document = 0,
        DiagramObject = 1,

        /// <summary>
        /// Names from the other version of this enum: a mention in an annotation (a thread on the
        /// document, linked by node) or in a comment (linked by object).
        /// </summary>
        Annotation = Document,
        Issue = Document,
        WidgetNote = Document,
        Comment = DiagramObject,
        PageNote = DiagramObject,
    }
}
