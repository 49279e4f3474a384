/*
 * Carries notification status for one filesystem id: a new-comments flag and an unread-mention
 * count.
 */
using System;

namespace ValdeRo.Model.NH
{
    public class FilesystemNotificationState
    {
        public FilesystemNotificationState() { }
        public Guid FilesystemId { get; set; }

        public bool HasNewComments { get; set; }
        public int UnreadMentionsCount { get; set; }
    }
}
