namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Kind of discussion item; Comment decides the "Replied to" and deleted-comment wording.
    /// </summary>
    public enum DiscussionType
    {
        Issue = 0,
        Comment = 1,

        /// <summary>
        /// Names from the other version of this enum: the original post and a reply to it.
        /// </summary>
        Original = Issue,
        Reply = Comment,
    }
}
