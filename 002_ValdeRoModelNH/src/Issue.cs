using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;

namespace ValdeRo.Model.NH
{
	public class Issue : IdObject
	{
		/// <summary>
		/// A code drawn from this range always has seven base-36 digits: 36^6 = 2176782336 is the
		/// smallest seven-digit value.
		/// </summary>
		private const Int64 ID_MIN_VALUE = 2176782336; // 36^6;
		private const Int64 ID_MAX_VALUE = 78364164095; // 36^7-1;
		/// <summary>
		/// After this many colliding codes CreateIssue gives up and returns null, so callers must
		/// handle a null result.
		/// </summary>
		private const int ID_GEN_RETRIES = 5; // The number of times to attempt to generate a new unique ID before giving up.

		public virtual String IssueCode { get; set; } // The unique identifier of the issue that is shared publicly for deep link access.
		public virtual PrototypePackageInfo PackageInfo { get; set; } // The shortcut in which the issue occurred.
		public virtual String Description { get; set; } // What the problem was.
		public virtual String DescriptionRichText { get; set; }	// Rich text version of the Description.
		public virtual Guid? UserId { get; set; } // The account ID of the person who reported the issue. Will be null if reported by a guest.
		public virtual String Creator { get; set; } // The Marker of the creator. In many cases this will be the same as UserId, but in cases of imported projects this will be used instead of User.
		public virtual String LastModifiedBy { get; set; }
		public virtual int? X { get; set; } // Absolute x coordinate in interface where the issue was reported from.
		public virtual int? Y { get; set; } // Absolute y coordinate in interface where the issue was reported from.
		public virtual float? RelativeX { get; set; } // Relative x coordinate in page where the issue was reported from.
		public virtual float? RelativeY { get; set; } // Relative y coordinate in page where the issue was reported from.
		public virtual String Color { get; set; } // Color of pin.
		public virtual int? PinNumber { get; set; } // Number displayed on pin.
		public virtual Boolean IsRichText { get { return DescriptionRichText != null; } }
		public virtual DateTime? ResolvedOn { get; set; } // When the issue was resolved.
		public virtual DateTime? ModifiedOn { get; set; } // When the issue was last edited.
		public virtual DateTime? DeletedOn { get; set; } // When the issue was deleted.
		public virtual DateTime? PackageDeletedOn { get; set; } // When the package that this issue is included in was deleted.

		/// <summary>
		/// Creates, saves and flushes a new issue with a unique public code. Returns null when no
		/// unused code is found within ID_GEN_RETRIES attempts.
		/// </summary>
		public static Issue CreateIssue(PrototypePackageInfo pagePkgInfo, Guid? userId, String creator, String description, String descriptionRichText, ISession session, int? x = null, int? y = null, float? relativeX = null, float? relativeY = null, String color = null, int? pinNumber = null)
		{
			var issueCode = "";

			// Attempt retries in the event that we randomly generate a bad value that already exists.  Need to limit attempts so it doesn't infinite loop.
			for (var numRetries = ID_GEN_RETRIES; numRetries > 0;)
			{
				issueCode = GetRandomIssueCode();

				// See if it is unique in the db.
				if (GetFromIssueCode(issueCode, session) == null)
				{
					break;
				}

				// The counter only goes down on a collision, so the loop ends either on a free
				// code or after ID_GEN_RETRIES collisions.
				if (--numRetries == 0)
				{
					return null;
				}
			}

			// The code is stored upper-cased. GetFromIssueCode upper-cases its argument too, so
			// lookups ignore case.
			var issue = new Issue { PackageInfo = pagePkgInfo, UserId = userId, Creator = creator, Description = description, DescriptionRichText = descriptionRichText, IssueCode = issueCode.ToUpper(), X = x, Y = y, RelativeX = relativeX, RelativeY = relativeY, Color = color, PinNumber = pinNumber };
			session.Save(issue);
			// The flush writes the row at once, so a later uniqueness check in the same session
			// sees this code.
			session.Flush();

			return issue;
		}

		/// <summary>
		/// Soft delete: the row stays and only DeletedOn is set. A null issue is ignored. The
		/// session is updated but not flushed here.
		/// </summary>
		public static void Delete(Issue issue, ISession session, DateTime? deletedOn = null, String deletedBy = null)
		{
			if (issue == null)
			{
				return;
			}

			issue.LastModifiedBy = deletedBy;
			// When no time is given, UTC now is used.
			issue.DeletedOn = deletedOn ?? DateTime.UtcNow;
			session.Update(issue);
		}

		/// <summary>
		/// Every issue in the list gets the same deletedOn and deletedBy values.
		/// </summary>
		public static void Delete(IEnumerable<Issue> issueList, ISession session, DateTime? deletedOn = null, String deletedBy = null)
		{
			foreach (var issue in issueList)
			{
				Delete(issue, session, deletedOn, deletedBy);
			}
		}

		public static Issue GetById(Guid id, ISession session)
		{
			return session.CreateCriteria<Issue>()
				.Add(Restrictions.Eq("Id", id))
				.UniqueResult<Issue>();
		}

		public static Issue GetFromIssueCode(String issueCode, ISession session)
		{
			return session.CreateCriteria<Issue>()
				.Add(Restrictions.Eq("IssueCode", issueCode.ToUpper()))
				.UniqueResult<Issue>();
		}

		/// <summary>
		/// A null sortDescending applies no ORDER BY, so paging order is then up to the database. A
		/// numResults of 0 means no limit.
		/// </summary>
		public static IList<Issue> GetIssuesByPackageInfo(PrototypePackageInfo pkgInfo, ISession session, int startingRecord, int numResults, bool? sortDescending, bool includeDeleted = false, DateTime? startFromDate = null)
		{
			// Orders by the last edit time, falling back to creation time for issues that were
			// never edited.
			IProjection orderByColumn = Projections.SqlFunction("coalesce", NHibernateUtil.String, Projections.Property("ModifiedOn"), Projections.Property("CreatedOn"));
			Order order = sortDescending.HasValue && sortDescending.Value ? Order.Desc(orderByColumn) : Order.Asc(orderByColumn);

			ICriteria criteria = session.CreateCriteria<Issue>()
				.Add(Restrictions.Eq("PackageInfo", pkgInfo));

			if (!includeDeleted)
			{
				criteria = criteria.Add(Restrictions.IsNull("DeletedOn"));
			}

			if (startFromDate.HasValue)
			{
				// An issue matches when either its edit time or its creation time is on or after
				// startFromDate.
				criteria.Add(Restrictions.Or(Restrictions.Ge("ModifiedOn", startFromDate), Restrictions.Ge("CreatedOn", startFromDate)));
			}

			criteria = sortDescending.HasValue ? criteria.AddOrder(order).SetFirstResult(startingRecord) : criteria.SetFirstResult(startingRecord);
			if (numResults == 0)
			{
				return criteria.List<Issue>();
			}

			return criteria
				.SetMaxResults(numResults)
				.List<Issue>();
		}

		public static IList<Issue> GetIssuesByPackageAndShortcut(Guid packageId, ShortcutKey shortcut, ISession session, int startingRecord = 0, int numResults = 0, bool? sortDescending = null, bool includeDeleted = false, DateTime? startFromDate = null)
		{
			return GetIssuesByPackageInfo(PrototypePackageInfo.GetFromPackageAndShortcut(packageId, shortcut, session), session, startingRecord, numResults, sortDescending, includeDeleted, startFromDate);
		}

		public static IList<Issue> GetIssuesByShortcut(ShortcutKey shortcutKey, ISession session, int startingRecord, int numResults, SortByColumn sortBy, bool sortDescending, bool includeDeleted = false, DateTime? startFromDate = null)
		{
			return GetIssuesByShortcuts(new List<ShortcutKey> { shortcutKey }, session, startingRecord, numResults, sortBy, sortDescending, includeDeleted, startFromDate);
		}

		/// <summary>
		/// A numResults of 0 returns all rows from startingRecord on. Unknown sort values fall back
		/// to ordering by edit-or-create time.
		/// </summary>
		public static IList<Issue> GetIssuesByShortcuts(IEnumerable<ShortcutKey> shortcuts, ISession session, int startingRecord, int numResults, SortByColumn sortBy, bool sortDescending, bool includeDeleted = false, DateTime? startFromDate = null)
		{
			Order order;
			switch (sortBy)
			{
				case SortByColumn.IssueDescription:
					order = sortDescending ? Order.Desc("Description") : Order.Asc("Description");
					break;
				case SortByColumn.PageName:
					// This works only because of the "pkgInfo" alias created on PackageInfo below.
					order = sortDescending ? Order.Desc("pkgInfo.PageName") : Order.Asc("pkgInfo.PageName");
					break;
				case SortByColumn.CreatedOn:
					order = sortDescending ? Order.Desc("CreatedOn") : Order.Asc("CreatedOn");
					break;
				case SortByColumn.CreatedBy:
					order = sortDescending ? Order.Desc("Creator") : Order.Asc("Creator");
					break;
				case SortByColumn.ModifiedOn:
				default:
					IProjection orderByColumn = Projections.SqlFunction("coalesce", NHibernateUtil.String, Projections.Property("ModifiedOn"), Projections.Property("CreatedOn"));
					order = sortDescending ? Order.Desc(orderByColumn) : Order.Asc(orderByColumn);
					break;
				case SortByColumn.ModifiedBy:
					// Orders by the last editor, falling back to the creator for issues that were
					// never edited.
					IProjection orderByColumn2 = Projections.SqlFunction("coalesce", NHibernateUtil.String, Projections.Property("LastModifiedBy"), Projections.Property("Creator"));
					order = sortDescending ? Order.Desc(orderByColumn2) : Order.Asc(orderByColumn2);
					break;
				case SortByColumn.DeletedOn:
					order = sortDescending ? Order.Desc("DeletedOn") : Order.Asc("DeletedOn");
					break;
			}

			var criteria = session.CreateCriteria<Issue>()
				.CreateAlias("PackageInfo", "pkgInfo")
				.Add(Restrictions.InG("pkgInfo.ShortcutKey", shortcuts));

			if (!includeDeleted)
			{
				criteria = criteria.Add(Restrictions.IsNull("DeletedOn"));
			}

			if (startFromDate.HasValue)
			{
				criteria.Add(Restrictions.Or(Restrictions.Ge("ModifiedOn", startFromDate), Restrictions.Ge("CreatedOn", startFromDate)));
			}

			if (numResults == 0)
			{
				return criteria
					.AddOrder(order)
					.SetFirstResult(startingRecord)
					.List<Issue>();
			}

			return criteria
				.AddOrder(order)
				.SetFirstResult(startingRecord)
				.SetMaxResults(numResults)
				.List<Issue>();
		}
		/// <summary>
		/// Same filter as the paged overload, with no ordering and no paging.
		/// </summary>
		public static IList<Issue> GetIssuesByShortcuts(IEnumerable<ShortcutKey> shortcuts, ISession session, bool includeDeleted = false)
		{
			var criteria = session.CreateCriteria<Issue>()
								  .CreateAlias("PackageInfo", "pkgInfo")
								  .Add(Restrictions.InG("pkgInfo.ShortcutKey", shortcuts));

			if (!includeDeleted)
			{
				criteria = criteria.Add(Restrictions.IsNull("DeletedOn"));
			}

			return criteria.List<Issue>();
		}

		/// <summary>
		/// Issues on Expo, Document, Design and Whiteboard shortcuts are always kept. Others are
		/// kept only when their prototype matches the shortcut's target and FileName is set.
		/// </summary>
		public static IList<Issue> GetVisibleIssues(ShortcutKey shortcutKey, ISession session)
		{
			// Need to do a double check on visibility purely because previous versions of the software did not check on deletion correctly.
			return GetIssuesByShortcut(shortcutKey, session, 0, 0, SortByColumn.CreatedOn, true)
				.Where(i => (i.PackageInfo.ShortcutKey.Type == FileType.Expo || i.PackageInfo.ShortcutKey.Type == FileType.Document || i.PackageInfo.ShortcutKey.Type == FileType.Design || i.PackageInfo.ShortcutKey.Type == FileType.Whiteboard) ||
							(shortcutKey.TargetPrototype != null && i.PackageInfo.PrototypeId == shortcutKey.TargetPrototype.Id && i.PackageInfo.FileName != null)).ToList();
		}

		public static IList<Issue> GetVisibleIssues(IEnumerable<ShortcutKey> shortcuts, ISession session)
		{
			// Need to do a double check on visibility purely because previous versions of the software did not check on deletion correctly.
			var results = GetIssuesByShortcuts(shortcuts, session, 0, 0, SortByColumn.CreatedOn, true);

			// Shortcuts without a target prototype add no ids, so for those only the file-type
			// rule can keep an issue.
			var protoIds = shortcuts.Where(x => x.TargetPrototype != null).Select(p => p.TargetPrototype.Id).ToList();

			return results.Where(i => (i.PackageInfo.ShortcutKey.Type == FileType.Expo || i.PackageInfo.ShortcutKey.Type == FileType.Document || i.PackageInfo.ShortcutKey.Type == FileType.Design || i.PackageInfo.ShortcutKey.Type == FileType.Whiteboard) ||
					(i.PackageInfo.PrototypeId.HasValue && protoIds.Contains(i.PackageInfo.PrototypeId.Value) && i.PackageInfo.FileName != null)).ToList();
		}

		/// <summary>
		/// Counts the issues on one shortcut, leaving out soft-deleted ones unless includeDeleted
		/// is set.
		/// </summary>
		public static int GetIssueCountForShortcut(ShortcutKey shortcutKey, ISession session, bool includeDeleted = false)
		{
			var criteria = session.CreateCriteria<Issue>()
				.SetProjection(Projections.Count("id"))
				.CreateAlias("PackageInfo", "pkgInfo")
				.Add(Restrictions.Eq("pkgInfo.ShortcutKey", shortcutKey));

			if (!includeDeleted)
			{
				criteria = criteria.Add(Restrictions.IsNull("DeletedOn"));
			}

			return criteria.UniqueResult<int>();
		}

		// Returns a list of ids of people involved in this issue thread, not the creator.
		public static IList<Guid> GetThreadMemberIds(Issue issue, ISession session)
		{
			// Yields one id per non-guest comment, so a user who commented several times appears
			// several times.
			var userIds = session.QueryOver<IssueComment>()
								  .Select(x => x.UserId)
								  .Where(x => x.UserId != null && x.Issue == issue)
								  .List<Guid>();

			return userIds;
		}

        // Returns a list of people involved in this issue thread, not the creator.
        public static IList<User> GetThreadMembers(Issue issue, ISession session)
        {
            User userAlias = null;
			IssueComment issueCommentAlias = null;
			// The join yields one row per matching comment, so a user can be returned more than
			// once.
			var users = session.QueryOver<User>(() => userAlias)
								.JoinEntityAlias(() => issueCommentAlias, () => userAlias.Id == issueCommentAlias.UserId)
							    .Where(r => issueCommentAlias.UserId != null && issueCommentAlias.Issue == issue)
							    .List<User>();

            return users;
        }

		// Returns the date of either the creation of the issue or the most recent comment.
		// Pass in the comments if you already have them available to avoid an extra DB trip.
		public virtual DateTime GetThreadMostRecentCommentDate(IEnumerable<IssueComment> comments)
		{
			// DateTime.MinValue stands in when there are no comments, so the issue's CreatedOn is
			// returned.
			var mostRecentComment = (comments != null && comments.Any()) ? comments.Max(x => x.CreatedOn) : DateTime.MinValue;
			return CreatedOn > mostRecentComment ? CreatedOn : mostRecentComment;
		}

		public virtual DateTime GetThreadMostRecentCommentDate(ISession session)
		{
			var comments = IssueComment.GetIssueCommentsByIssue(this, session);
			return GetThreadMostRecentCommentDate(comments);
		}

		private static String GetRandomIssueCode()
		{
			var rand = Base36.GetRandom();
			// Only the low 5 bytes stay random. That caps the raw value at 2^40 - 1 before the
			// modulo is applied.
			var bytes = new byte[8];

			var num = -1L;

			// Values below ID_MIN_VALUE would give fewer than seven digits, so they are drawn
			// again.
			while (num < ID_MIN_VALUE)
			{
				rand.NextBytes(bytes);
				bytes[5] = 0;
				bytes[6] = 0;
				bytes[7] = 0;
				// The modulo keeps num at or below ID_MAX_VALUE = 36^7 - 1 = 78364164095.
				num = BitConverter.ToInt64(bytes, 0) % (ID_MAX_VALUE + 1);
			}

			return Base36.FromLong(num);
		}

		public enum SortByColumn
		{
			IssueDescription,
			PageName,
			CreatedOn,
			CreatedBy,
			ModifiedOn,
			ModifiedBy,
			DeletedOn,
		}
	}
}
