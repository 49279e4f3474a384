using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NHibernate;
using NHibernate.Linq;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A user named in an issue, a comment, a publish note or a Disko annotation/comment of a file.
    /// It stays unread until the user views its source (ViewedOn is null until then).
    /// </summary>
    public class Mention : IdObject
    {
        public virtual Guid UserId { get; set; }
        public virtual Guid AuthorId { get; set; }
        public virtual Guid ShortcutId { get; set; }
        public virtual MentionSourceType SourceType { get; set; }
        public virtual Guid SourceId { get; set; }
        public virtual DateTime? ViewedOn { get; set; }

        public static Task<IReadOnlyList<Mention>> CreateOrUpdate(Issue issue, IEnumerable<User> mentionedUsers, User author, ISession session)
        {
            return CreateOrUpdate(issue.PackageInfo.ShortcutKey.Id, MentionSourceType.Issue, issue.Id, issue.CreatedOn, mentionedUsers, author, session);
        }

        public static Task<IReadOnlyList<Mention>> CreateOrUpdate(IssueComment comment, IEnumerable<User> mentionedUsers, User author, ISession session)
        {
            return CreateOrUpdate(comment.Issue.PackageInfo.ShortcutKey.Id, MentionSourceType.Comment, comment.Id, comment.CreatedOn, mentionedUsers, author, session);
        }

        public static Task<IReadOnlyList<Mention>> CreateOrUpdate(PublishNote publishNote, IEnumerable<User> mentionedUsers, User author, ISession session)
        {
            return CreateOrUpdate(publishNote.Shortcut.Id, MentionSourceType.PublishNote, publishNote.Id, publishNote.CreatedOn, mentionedUsers, author, session);
        }

        public static Task<IReadOnlyList<Mention>> CreateOrUpdate(ShortcutKey shortcut, MentionSourceType sourceType, Guid sourceId, IEnumerable<User> mentionedUsers, User author, ISession session)
        {
            return CreateOrUpdate(shortcut.Id, sourceType, sourceId, DateTime.UtcNow, mentionedUsers, author, session);
        }

        /// <summary>
        /// Brings the author's mentions in the source in line with the users now mentioned there:
        /// a user still mentioned keeps the mention and its read state, a newly mentioned user gets
        /// an unread one dated like its source (so viewing the source up to that date reads it), and
        /// a user no longer mentioned by this author loses it. Returns the mentions of the users
        /// now mentioned.
        /// </summary>
        private static async Task<IReadOnlyList<Mention>> CreateOrUpdate(Guid shortcutId, MentionSourceType sourceType, Guid sourceId, DateTime createdOn,
            IEnumerable<User> mentionedUsers, User author, ISession session)
        {
            var userIds = mentionedUsers.Select(u => u.Id).Distinct().ToList();
            var existing = await session.Query<Mention>()
                .Where(m => m.SourceType == sourceType && m.SourceId == sourceId)
                .ToListAsync();

            var result = new List<Mention>();
            foreach (var userId in userIds)
            {
                var mention = existing.FirstOrDefault(m => m.UserId == userId);
                if (mention == null)
                {
                    mention = new Mention
                    {
                        UserId = userId,
                        AuthorId = author.Id,
                        ShortcutId = shortcutId,
                        SourceType = sourceType,
                        SourceId = sourceId,
                        CreatedOn = createdOn,
                    };
                    await session.SaveAsync(mention);
                }
                result.Add(mention);
            }

            foreach (var mention in existing.Where(m => m.AuthorId == author.Id && !userIds.Contains(m.UserId)))
            {
                await session.DeleteAsync(mention);
            }

            return result;
        }

        public static IList<Mention> GetByShortcut(ShortcutKey shortcutKey, ISession session)
        {
            return session.QueryOver<Mention>().Where(m => m.ShortcutId == shortcutKey.Id).List();
        }

        public static async Task<IList<Mention>> GetNotViewedByShortcut(Guid userId, ShortcutKey shortcutKey, IEnumerable<MentionSourceType> sourceTypes, ISession session)
        {
            var types = sourceTypes.ToList();
            return await session.Query<Mention>()
                .Where(m => m.UserId == userId && m.ShortcutId == shortcutKey.Id && m.ViewedOn == null && types.Contains(m.SourceType))
                .ToListAsync();
        }

        /// <summary>
        /// The user's unread mentions in the file, counted per source type. Anonymous viewers have
        /// none.
        /// </summary>
        public static async Task<Dictionary<MentionSourceType, int>> GetUnreadCount(User user, ShortcutKey shortcutKey, ISession session)
        {
            var counts = await GetUnreadMentions(user, new List<Guid> { shortcutKey.Id }, session);
            return counts.TryGetValue(shortcutKey.Id, out var count) ? count : new Dictionary<MentionSourceType, int>();
        }

        /// <summary>
        /// The user's unread mentions counted per file and source type; files with none are left
        /// out.
        /// </summary>
        public static async Task<Dictionary<Guid, Dictionary<MentionSourceType, int>>> GetUnreadMentions(User user, IList<Guid> shortcutIds, ISession session)
        {
            var result = new Dictionary<Guid, Dictionary<MentionSourceType, int>>();
            if (user == null || shortcutIds.Count == 0)
            {
                return result;
            }

            var userId = user.Id;
            var rows = await session.Query<Mention>()
                .Where(m => m.UserId == userId && m.ViewedOn == null && shortcutIds.Contains(m.ShortcutId))
                .GroupBy(m => new { m.ShortcutId, m.SourceType })
                .Select(g => new { g.Key.ShortcutId, g.Key.SourceType, Count = g.Count() })
                .ToListAsync();

            foreach (var row in rows)
            {
                if (!result.TryGetValue(row.ShortcutId, out var counts))
                {
                    result[row.ShortcutId] = counts = new Dictionary<MentionSourceType, int>();
                }
                counts[row.SourceType] = row.Count;
            }
            return result;
        }

        /// <summary>
        /// Reads the user's mentions in the issue and its comments that date from upUntil or earlier.
        /// </summary>
        public static async Task MarkAsReadForIssue(User user, Issue issue, ShortcutKey shortcutKey, ISession session, DateTime upUntil)
        {
            var sourceIds = await GetIssueSourceIds(new[] { issue.Id }, session);
            await MarkAsRead(user, shortcutKey, session, upUntil, m => sourceIds.Contains(m.SourceId));
        }

        public static async Task MarkAsUnreadForIssue(User user, Issue issue, ShortcutKey shortcutKey, ISession session)
        {
            var sourceIds = await GetIssueSourceIds(new[] { issue.Id }, session);
            var userId = user.Id;
            var shortcutId = shortcutKey.Id;
            await session.Query<Mention>()
                .Where(m => m.UserId == userId && m.ShortcutId == shortcutId && sourceIds.Contains(m.SourceId))
                .UpdateAsync(m => new Mention { ViewedOn = null });
        }

        /// <summary>
        /// Reads the user's mentions in the issues (and their comments) on one page of the file.
        /// </summary>
        public static async Task MarkAsReadForPageComments(User user, ShortcutKey shortcutKey, Guid pageId, ISession session, DateTime upUntil)
        {
            var issueIds = Issue.GetIssuesByPackageAndShortcut(pageId, shortcutKey, session).Select(i => i.Id).ToList();
            var sourceIds = await GetIssueSourceIds(issueIds, session);
            await MarkAsRead(user, shortcutKey, session, upUntil, m => sourceIds.Contains(m.SourceId));
        }

        public static Task MarkAsReadForShortcutComments(User user, ShortcutKey shortcutKey, ISession session, DateTime upUntil)
        {
            return MarkAsRead(user, shortcutKey, session, upUntil,
                m => m.SourceType == MentionSourceType.Issue || m.SourceType == MentionSourceType.Comment);
        }

        public static Task MarkAsReadForShortcutPublishNotes(User user, ShortcutKey shortcutKey, ISession session)
        {
            return MarkAsRead(user, shortcutKey, session, DateTime.UtcNow, m => m.SourceType == MentionSourceType.PublishNote);
        }

        private static async Task MarkAsRead(User user, ShortcutKey shortcutKey, ISession session, DateTime upUntil,
            System.Linq.Expressions.Expression<Func<Mention, bool>> sourceFilter)
        {
            var userId = user.Id;
            var shortcutId = shortcutKey.Id;
            var now = DateTime.UtcNow;
            await session.Query<Mention>()
                .Where(m => m.UserId == userId && m.ShortcutId == shortcutId && m.ViewedOn == null && m.CreatedOn <= upUntil)
                .Where(sourceFilter)
                .UpdateAsync(m => new Mention { ViewedOn = now });
        }

        /// <summary>
        /// The ids a mention in these issues can have as its source: the issues and their comments.
        /// </summary>
        private static async Task<List<Guid>> GetIssueSourceIds(IList<Guid> issueIds, ISession session)
        {
            var sourceIds = issueIds.ToList();
            if (sourceIds.Count > 0)
            {
                sourceIds.AddRange(await session.Query<IssueComment>()
                    .Where(c => issueIds.Contains(c.Issue.Id))
                    .Select(c => c.Id)
                    .ToListAsync());
            }
            return sourceIds;
        }

        /// <summary>
        /// Bulk deletes in the database; mentions already loaded in the session are not updated.
        /// </summary>
        public static void Delete(ShortcutKey shortcutKey, ISession session)
        {
            var shortcutId = shortcutKey.Id;
            session.Query<Mention>().Where(m => m.ShortcutId == shortcutId).Delete();
        }

        public static Task Delete(Issue issue, ISession session)
        {
            return Delete(new[] { issue }, session);
        }

        public static async Task Delete(IEnumerable<Issue> issues, ISession session)
        {
            var sourceIds = await GetIssueSourceIds(issues.Select(i => i.Id).ToList(), session);
            await session.Query<Mention>().Where(m => sourceIds.Contains(m.SourceId)).DeleteAsync();
        }

        public static async Task Delete(IssueComment comment, ISession session)
        {
            var commentId = comment.Id;
            await session.Query<Mention>().Where(m => m.SourceId == commentId).DeleteAsync();
        }
    }
}
