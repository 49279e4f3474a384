/*
 * Stores screenshots attached to issues with the same two-step flow as comment screenshots. Create
 * saves an empty row, a Finalize overload claims it for an issue and creator, and Delete marks it
 * deleted with a time stamp. Claiming goes through GetIScreenshotIfPreloaded, which matches only
 * unclaimed, undeleted rows, so each row can be claimed once. The class also builds the storage
 * paths for a screenshot image and its thumbnail from an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    public class IssueScreenshot : IdObject
    {
        private const string FbImgPathHeader = "feedback/";

        public virtual Guid? IssueId { get; set; }
        public virtual string? Creator { get; set; }
        public virtual DateTime? DeletedOn { get; set; }
        public virtual Guid? ChangeLogId { get; set; }

        public static IssueScreenshot Create(ISession session)
        {
            var c = new IssueScreenshot()
            {
                IssueId = default(Guid?),
                Creator = default(string),
                DeletedOn = default(DateTime?),
                ChangeLogId = default(Guid?),
            };

            session.Save(c);

            return c;
        }

        /// <summary>
        /// Returns null and changes nothing when imgId is unknown, already claimed or deleted.
        /// </summary>
        public static IssueScreenshot? Finalize(Guid imgId, Guid issueId, string? creator, ISession session)
        {
            var c = GetIScreenshotIfPreloaded(imgId, session);
            if (c != null)
            {
                c.IssueId = issueId;
                c.Creator = creator;

                session.Save(c);
            }
            return c;
        }

        /// <summary>
        /// Works like the overload above but also stores the issue change-log id in ChangeLogId.
        /// </summary>
        public static IssueScreenshot? Finalize(Guid imgId, Guid issueId, Guid issueChangeLogId, string? creator, ISession session)
        {
            var c = GetIScreenshotIfPreloaded(imgId, session);
            if (c != null)
            {
                c.IssueId = issueId;
                c.Creator = creator;
                c.ChangeLogId = issueChangeLogId;

                session.Save(c);
            }
            return c;
        }

        /// <summary>
        /// Sets DeletedOn to the current UTC time. When a change-log id is given, it is written
        /// into ChangeLogId and replaces any id that Finalize stored there. Returns false if no
        /// undeleted row has this id.
        /// </summary>
        public static bool Delete(Guid screenId, Guid? issueChangeLogId, ISession session)
        {
            var c = GetIScreenshotById(screenId, session);
            if (c != null)
            {
                c.DeletedOn = DateTime.UtcNow;
                if (issueChangeLogId != null)
                {
                    c.ChangeLogId = issueChangeLogId;
                }

                session.Save(c);

                return true;
            }

            return false;
        }

        public static IssueScreenshot? GetIScreenshotById(Guid id, ISession session)
        {
            var c = session.CreateCriteria<IssueScreenshot>().Add(Restrictions.IsNull("DeletedOn")).Add(Restrictions.Eq("Id", id)).UniqueResult<IssueScreenshot>();
            return c;
        }

        /// <summary>
        /// Matches only rows whose IssueId, Creator and DeletedOn are all null and whose CreatedOn
        /// lies before the current UTC time.
        /// </summary>
        public static IssueScreenshot? GetIScreenshotIfPreloaded(Guid id, ISession session)
        {
            var c = session.CreateCriteria<IssueScreenshot>()
                .Add(Restrictions.Eq("Id", id))
                .Add(Restrictions.IsNull("IssueId"))
                .Add(Restrictions.IsNull("Creator"))
                .Add(Restrictions.IsNull("DeletedOn"))
                .Add(Restrictions.Lt("CreatedOn", DateTime.UtcNow))
                .UniqueResult<IssueScreenshot>();
            return c;
        }

        public static IList<IssueScreenshot> GetIssueScreenshotsByIssue(Issue issue, ISession session, bool includeDeleted = false)
        {
            return GetIssueScreenshotsByIssue(new[] { issue }, session, includeDeleted);
        }

        /// <summary>
        /// Runs one IN query over all issue ids and orders the results by CreatedOn, ascending.
        /// Rows with DeletedOn set are left out unless includeDeleted is true.
        /// </summary>
        public static IList<IssueScreenshot> GetIssueScreenshotsByIssue(IList<Issue> issues, ISession session, bool includeDeleted = false)
        {
            var issueIds = issues.Select(c => c.Id).ToList();
            var q = session.QueryOver<IssueScreenshot>().Where(c => c.IssueId.IsIn(issueIds));
            if (!includeDeleted)
            {
                q = q.Where(c => c.DeletedOn == null);
            }

            return q.OrderBy(c => c.CreatedOn).Asc.List();
        }

        public static IList<Guid> GetIssueScreenshotIdsByIssue(Issue issue, ISession session)
        {
            return GetIssueScreenshotsByIssue(issue, session).Select(entry => entry.Id).ToList();
        }

        /// <summary>
        /// For id "abc" this returns "feedback/Screenshot_abc.png", with the id inserted exactly as
        /// given.
        /// </summary>
        public static string BuildFbImgPath(string id)
        {
            return $"{FbImgPathHeader}Screenshot_{id}.png";
        }

        /// <summary>
        /// For id "abc" this returns "feedback/Screenshot_abc_thumbnail.png", using the same prefix
        /// and stem as BuildFbImgPath.
        /// </summary>
        public static string BuildFbThumbnailPath(string id)
        {
            return $"{FbImgPathHeader}Screenshot_{id}_thumbnail.png";
        }
    }
}
