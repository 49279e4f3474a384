/*
 * Plain data holders for per-shortcut notification figures: one with long counts and nullable ids,
 * and one with int counts, a new-comments flag and unread mention counts by source type. Neither
 * holds any logic.
 */
using System;
using System.Collections.Generic;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using NHibernate;
using ValdeRo.Config;
using Dapper;

namespace ValdeRo.Model.NH
{
    public class SqlShortcutNotificationState
    {
        public Guid ShortcutId { get; set; }
        /// <summary>
        /// These counts are long, while ShortcutNotificationState uses int, so copying between the
        /// two needs a cast.
        /// </summary>
        public long TotalIssuesCount { get; set; }
        public long TotalCommentsCount { get; set; }
        public long NewIssuesCount { get; set; }
        public long NewCommentsCount { get; set; }
        public DateTime? RecentIssueDate { get; set; }
        public DateTime? RecentCommentDate { get; set; }
        public string RecentIssueCode { get; set; }
        public Guid? RecentPageId { get; set; }
    }

    public class ShortcutNotificationState
    {
        public bool HasNewComments { get; set; }
        public int NewCommentsCount { get; set; }

        public Guid? CurrentCommentPageId { get; set; }
        public string CurrentIssueCode { get; set; }

        public int TotalCommentsCount { get; set; }
        public DateTime? RecentIssueDate { get; set; }
        public DateTime? RecentCommentDate { get; set; }
        /// <summary>
        /// The initializer means a new instance never starts with a null dictionary, so callers can
        /// add counts without checking first.
        /// </summary>
        public Dictionary<MentionSourceType, int> UnreadMentionsCount { get; set; }
            = new Dictionary<MentionSourceType, int>();
    }
}
