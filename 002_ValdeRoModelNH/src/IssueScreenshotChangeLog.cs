/*
 * Records a create or delete event for an issue screenshot, together with the issue's id, creator
 * and creation time, which are copied when the entry is built.
 */
using System;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class IssueScreenshotChangeLog : IdObject
    {
        public enum IssueScreenshotOperation { Create, Delete };

        public virtual IssueScreenshotOperation Operation { get; set; }
        public virtual Guid IssueScreenshotId { get; set; }

        public virtual Guid IssueId { get; set; }
        public virtual string? Creator { get; set; }
        public virtual DateTime IssueCreatedOn { get; set; }

        public IssueScreenshotChangeLog()
        {
        }

        public IssueScreenshotChangeLog(IssueScreenshotOperation op, Guid screenId, Issue target)
        {
            Operation = op;
            IssueScreenshotId = screenId;
            IssueId = target.Id;
            Creator = target.Creator;
            IssueCreatedOn = target.CreatedOn;
        }

        /// <summary>
        /// Saves a new entry on every call and does not check for an existing entry with the same
        /// operation and screenshot.
        /// </summary>
        public static IssueScreenshotChangeLog Create(IssueScreenshotOperation op, Guid screenId, Issue target, ISession session)
        {
            var c = new IssueScreenshotChangeLog(op, screenId, target);

            session.Save(c);

            return c;
        }
    }
}
