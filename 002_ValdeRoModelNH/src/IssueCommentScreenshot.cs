/*
 * Stores screenshots attached to issue comments in two steps: Create saves an empty row, and a
 * Finalize overload later claims that row for a comment by filling in the comment id, the creator
 * and, optionally, a change-log id. Finalize finds rows only through GetICScreenshotIfPreloaded,
 * so each row can be claimed once. Delete stamps DeletedOn and keeps the row; the lookups skip
 * such rows, and so do the listings by default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class IssueCommentScreenshot : IdObject
    {
        public virtual Guid? IssueCommentId { get; set; }
        public virtual string? Creator { get; set; }
        public virtual DateTime? DeletedOn { get; set; }
        public virtual Guid? ChangeLogId { get; set; }
        public virtual Guid? DeleteChangeLogId { get; set; }

        /// <summary>
        /// Every field starts out null, which is the state GetICScreenshotIfPreloaded looks for.
        /// The Id of the returned row is what a later Finalize call passes as imgId.
        /// </summary>
        public static IssueCommentScreenshot Create(ISession session)
        {
            var c = new IssueCommentScreenshot()
            {
                IssueCommentId = default(Guid?),
                Creator = default(string),
                DeletedOn = default(DateTime?),
                ChangeLogId = default(Guid?),
            };

            session.Save(c);

            return c;
        }

        /// <summary>
        /// Returns null and changes nothing when imgId names no unclaimed row. A second Finalize on
        /// the same id is one such case, because the first call set IssueCommentId.
        /// </summary>
        public static IssueCommentScreenshot? Finalize(Guid imgId, Guid issueCommentId, string? creator, ISession session)
        {
            var c = GetICScreenshotIfPreloaded(imgId, session);
            if (c != null)
            {
                c.IssueCommentId = issueCommentId;
                c.Creator = creator;

                session.Save(c);
            }
            return c;
        }

        public static IssueCommentScreenshot? Finalize(Guid imgId, Guid issueCommentId, Guid issueCommentChangeLogId, string? creator, ISession session)
        {
            var c = GetICScreenshotIfPreloaded(imgId, session);
            if (c != null)
            {
                c.IssueCommentId = issueCommentId;
                c.Creator = creator;
                c.ChangeLogId = issueCommentChangeLogId;

                session.Save(c);
            }
            return c;
        }



        /// <summary>
        /// The row stays in place and only DeletedOn is set to the current UTC time.
        /// DeleteChangeLogId is left as it is when no change-log id is given. Returns false when
        /// the id matches no row or only a deleted one.
        /// </summary>
        public static bool Delete(Guid screenId, Guid? issueCommentChangeLogId, ISession session)
        {
            var c = GetICScreenshotById(screenId, session);
            if (c != null)
            {
                c.DeletedOn = DateTime.UtcNow;
                if (issueCommentChangeLogId.HasValue)
                {
                    c.DeleteChangeLogId = issueCommentChangeLogId.Value;
                }

                session.Save(c);

                return true;
            }

            return false;
        }

        public static IssueCommentScreenshot? GetICScreenshotById(Guid id, ISession session)
        {
            var c = session.CreateCriteria<IssueCommentScreenshot>()
                .Add(Restrictions.IsNull("DeletedOn"))
                .Add(Restrictions.Eq("id", id)).UniqueResult<IssueCommentScreenshot>();
            return c;
        }

        /// <summary>
        /// A row counts as preloaded only while it has no comment, no creator and no deletion time,
        /// and its CreatedOn lies before now. UniqueResult yields null when nothing matches.
        /// </summary>
        public static IssueCommentScreenshot? GetICScreenshotIfPreloaded(Guid id, ISession session)
        {
            var c = session.CreateCriteria<IssueCommentScreenshot>()
                .Add(Restrictions.Eq("Id", id))
                .Add(Restrictions.IsNull("IssueCommentId"))
                .Add(Restrictions.IsNull("Creator"))
                .Add(Restrictions.IsNull("DeletedOn"))
                .Add(Restrictions.Lt("CreatedOn", DateTime.UtcNow)).UniqueResult<IssueCommentScreenshot>();
            return c;
        }

        public static IList<IssueCommentScreenshot> GetCommentScreenshotsByIssueComment(IssueComment issueComment, ISession session, bool includeDeleted = false)
        {
            return GetCommentScreenshotsByIssueComment(new[] { issueComment }, session, includeDeleted);
        }

        /// <summary>
        /// The comment ids go into one IN filter, so screenshots for several comments come back in
        /// a single list ordered by CreatedOn, oldest first. Deleted rows are dropped unless
        /// includeDeleted is true.
        /// </summary>
        public static IList<IssueCommentScreenshot> GetCommentScreenshotsByIssueComment(IList<IssueComment> issueComments, ISession session, bool includeDeleted = false)
        {
            var ids = issueComments.Select(c => c.Id).ToList();
            var q = session.QueryOver<IssueCommentScreenshot>().Where(c => c.IssueCommentId.IsIn(ids));
            if (!includeDeleted)
            {
                q = q.Where(c => c.DeletedOn == null);
            }

            return q.OrderBy(c => c.CreatedOn).Asc.List();
        }

        public static IList<Guid> GetCommentScreenshotIdsByIssueComment(IssueComment issueComment, ISession session)
        {
            return GetCommentScreenshotsByIssueComment(issueComment, session).Select(entry => entry.Id).ToList();
        }
    }
}
