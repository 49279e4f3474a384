/*
 * Records one create or delete event for a comment screenshot, copying the id, commenter and
 * creation time of the comment it belongs to. Its Create method writes at most one row for each
 * pair of operation and screenshot.
 */
using System;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class IssueCommentScreenshotChangeLog : IdObject
    {
        public enum CommentScreenshotOperation { Create, Delete };

        public virtual CommentScreenshotOperation Operation { get; set; }
        public virtual Guid CommentScreenshotId { get; set; }

        public virtual Guid CommentId { get; set; }
        public virtual string? Commenter { get; set; }
        public virtual DateTime CommentCreatedOn { get; set; }

        public IssueCommentScreenshotChangeLog()
        {
        }

        public IssueCommentScreenshotChangeLog(CommentScreenshotOperation op, Guid screenId, IssueComment target)
        {
            Operation = op;
            CommentScreenshotId = screenId;
            CommentId = target.Id;
            Commenter = target.Commenter;
            CommentCreatedOn = target.CreatedOn;
        }

        /// <summary>
        /// Returns null and saves nothing when a change log with the same operation and screenshot
        /// id already exists, so repeating a call adds no second entry.
        /// </summary>
        public static IssueCommentScreenshotChangeLog? Create(CommentScreenshotOperation op, Guid screenId, IssueComment target, ISession session)
        {
            var preExisting = GetIssueCommentScreenshotChangeLogByTraits(op, screenId, session);
            if (preExisting != null)
            {
                return null;
            }

            var c = new IssueCommentScreenshotChangeLog(op, screenId, target);

            session.Save(c);

            return c;
        }

        public static IssueCommentScreenshotChangeLog? GetIssueCommentScreenshotChangeLogByTraits(CommentScreenshotOperation op, Guid screenId, ISession session)
        {
            // The enum is compared as its integer value, where Create is 0 and Delete is 1. More
            // than one matching row makes UniqueResult throw.
            var c = session.CreateCriteria<IssueCommentScreenshotChangeLog>()
                .Add(Restrictions.Eq("Operation", (int)op))
                .Add(Restrictions.Eq("CommentScreenshotId", screenId)).UniqueResult<IssueCommentScreenshotChangeLog>();
            return c;
        }

    }
}
