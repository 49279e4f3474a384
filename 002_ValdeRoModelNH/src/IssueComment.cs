/*
 * Loads comments on issues with NHibernate criteria queries: one comment by ID, all comments on
 * one issue, or comments across many issues. For many issues, the entry point picks a path from
 * the configured database dialect. On MsSql the issue list is split into chunks that each run
 * through the shared base query. On other dialects the base query runs once over the whole list.
 * Both paths can keep only recent comments and can sort by commenter, text, creation time, or
 * last-change time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using ValdeRo.Config;
using Dapper;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace ValdeRo.Model.NH
{
	public class IssueComment : IdObject
	{
		public enum SortByColumn
		{
			Commenter,
			CommentText,
			CreatedOn,
			ModifiedOn,
		}

		public virtual Issue Issue { get; set; }
		public virtual Guid? UserId { get; set; } // The account ID of the person who wrote the comment. Will be null if written by a guest.
		public virtual String Commenter { get; set; }
		public virtual String CommentText { get; set; }
		public virtual String CommentTextRichText { get; set; } // Rich text version of Comment.
		public virtual Boolean IsRichText { get { return CommentTextRichText != null; } }
		public virtual DateTime? ModifiedOn { get; set; }

		public static IssueComment GetFromId(Guid id, ISession session)
		{
			return session.CreateCriteria<IssueComment>()
				.Add(Restrictions.Eq("id", id))
				.UniqueResult<IssueComment>();
		}

		/// <summary>
		/// Sorted oldest first, so the final element is the most recent comment.
		/// </summary>
		public static IList<IssueComment> GetIssueCommentsByIssue(Issue issue, ISession session)
		{
			return session.CreateCriteria<IssueComment>()
				.Add(Restrictions.Eq("Issue", issue))
				.AddOrder(Order.Asc("CreatedOn"))
				.List<IssueComment>();
		}

		/// <summary>
		/// Callers get the same filtering and sort options whichever dialect is configured; only
		/// the way the query is split differs.
		/// </summary>
		public static IList<IssueComment> GetIssueCommentsByIssues(List<Issue> issues, ISession session, SortByColumn? sortBy = null, bool sortDescending = false, DateTime? startFromDate=null)
		{
			if (AxConfig.Current.DbDialect == DbDialect.MsSql)
			{
				return GetIssueCommentsByIssuesMsSql(issues, session, sortBy, sortDescending, startFromDate);
			}
			else
			{
				return GetIssueCommentsByIssuesBase(issues, session, sortBy, sortDescending, startFromDate);
			}
		}

		/// <summary>
		/// Splits the issues into chunks of at most 1000 so each IN restriction stays that size.
		/// For example, 2500 issues give Math.Ceiling(2.5) = 3 batches: ranges 0–999, 1000–1999 and
		/// 2000–2499, the last with len = Math.Min(500, 1000) = 500.
		/// </summary>
		private static IList<IssueComment> GetIssueCommentsByIssuesMsSql(List<Issue> issues, ISession session, SortByColumn? sortBy = null, bool sortDescending = false, DateTime? startFromDate = null)
		{
			// Returning here also avoids running the batching arithmetic on zero issues.
			if (issues.Count == 0)
			{
				return new List<IssueComment>();
			}

			var numIssuesPer = 1000f;
			var numBatches = Math.Ceiling(issues.Count / numIssuesPer);
			var results = new List<IList<IssueComment>>();

			for (var i = 0; i < numBatches; i++)
			{
				var start = i * Convert.ToInt32(numIssuesPer);
				var len = Math.Min(issues.Count - start, Convert.ToInt32(numIssuesPer));
				// The sort column is passed as null because each batch would only be ordered
				// within itself; the combined list is sorted in memory below instead.
				results.Add(GetIssueCommentsByIssuesBase(issues.GetRange(start, len), session, null, sortDescending, startFromDate));

			}
			// If sortBy is null, the results stay concatenated in batch order with no guaranteed
			// ordering.
			var flatResults = results.SelectMany(res => res);

			// Sorting
			if (sortBy.HasValue)
			{
				switch (sortBy)
				{
					case SortByColumn.Commenter:
						flatResults = sortDescending ? flatResults.OrderByDescending(res => res.Commenter) : flatResults.OrderBy(res => res.Commenter);
						break;
					case SortByColumn.CommentText:
						flatResults = sortDescending ? flatResults.OrderByDescending(res => res.CommentText) : flatResults.OrderBy(res => res.CommentText);
						break;
					case SortByColumn.CreatedOn:
						flatResults = sortDescending ? flatResults.OrderByDescending(res => res.CreatedOn) : flatResults.OrderBy(res => res.CreatedOn);
						break;
					// Covers ModifiedOn, matching the SQL coalesce in the base query: unedited
					// comments sort by their creation time.
					default:
						flatResults = sortDescending ? flatResults.OrderByDescending(res => res.ModifiedOn ?? res.CreatedOn) : flatResults.OrderBy(res => res.ModifiedOn ?? res.CreatedOn);
						break;
				}
			}

			return flatResults.ToList();
		}

		/// <summary>
		/// Shared single-query path, used directly for non-MsSql dialects and once per chunk for
		/// MsSql.
		/// </summary>
		private static IList<IssueComment> GetIssueCommentsByIssuesBase(List<Issue> issues, ISession session, SortByColumn? sortBy = null, bool sortDescending = false, DateTime? startFromDate = null)
		{
			// An empty list returns at once and never reaches the IN restriction.
			if (issues.Count == 0)
			{
				return new List<IssueComment>();
			}

			var criteria = session.CreateCriteria<IssueComment>()
								   .Add(Restrictions.In("Issue", issues));

			// Keeps a comment if either its edit time or its creation time falls on or after the
			// date.
			if (startFromDate.HasValue)
			{
				criteria.Add(Restrictions.Or(Restrictions.Ge("ModifiedOn", startFromDate), Restrictions.Ge("CreatedOn", startFromDate)));
			}

			// Sorting.
			if (sortBy.HasValue)
			{
				Order order;
				switch (sortBy)
				{
					case SortByColumn.Commenter:
						order = sortDescending ? Order.Desc("Commenter") : Order.Asc("Commenter");
						break;
					case SortByColumn.CommentText:
						order = sortDescending ? Order.Desc("CommentText") : Order.Asc("CommentText");
						break;
					case SortByColumn.CreatedOn:
						order = sortDescending ? Order.Desc("CreatedOn") : Order.Asc("CreatedOn");
						break;
					default:
						IProjection orderByColumn = Projections.SqlFunction("coalesce", NHibernateUtil.String, Projections.Property("ModifiedOn"), Projections.Property("CreatedOn"));
						order = sortDescending ? Order.Desc(orderByColumn) : Order.Asc(orderByColumn);
						break;
				}
				return criteria
					.AddOrder(order)
					.List<IssueComment>();
			}

			return criteria.List<IssueComment>();
		}
	}
}
