/*
 * Persisted revision of a repository, numbered per repository, with author, message and optional
 * changeset. Static queries over a session look revisions up by id or number, find the
 * highest-numbered one, return windows by number or creation time, list distinct authors, count
 * rows and page listings. GetShortcutsToLastPublishUsers runs raw SQL to find the author of each
 * repository's newest revision and keys the answer by shortcut text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ValdeRo.Constants;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace ValdeRo.Model.NH
{
    public class Revision : IdObject
    {
        public virtual Guid RepositoryId { get; set; }
        public virtual int Number { get; set; }
        public virtual User User { get; set; }
        public virtual string Message { get; set; }
        /// <summary>
        /// Tracks whether the changes being submitted are still in progress.
        /// This flag is used by the "sync" process to determine what steps are 
        /// left before the publish is complete.
        /// </summary>
        public virtual bool TransactionInProgress { get; set; }

        /// <summary>
        /// Stores some info beyond the commit message.
        /// </summary>
        public virtual string Changeset { get; set; }

        /// <summary>
        /// True exactly when Changeset is non-empty; Message plays no part.
        /// </summary>
        public virtual bool IsJsonMessage => !string.IsNullOrEmpty(Changeset);

        public virtual int? NewMajorVersion { get; set; }

        /// <summary>
        /// Only revision number 1 counts as initial.
        /// </summary>
        public virtual bool IsInitial => Number == 1;

        public enum SortByColumn { RevisionNumber, User }

        /// <summary>
        /// UniqueResult yields null when no row has the id.
        /// </summary>
        public static Revision GetById(Guid id, ISession session) => session.CreateCriteria<Revision>().Add(Restrictions.Eq("Id", id)).UniqueResult<Revision>();

        /// <summary>
        /// Highest Number for the repository, or null when it has none.
        /// </summary>
        public static Revision GetMaxRevision(ISession session, Guid repoId) => session.QueryOver<Revision>().Where(x => x.RepositoryId == repoId).OrderBy(x => x.Number).Desc.Take(1).SingleOrDefault();

        public static async System.Threading.Tasks.Task<Dictionary<string, User>> GetShortcutsToLastPublishUsers(IEnumerable<ShortcutKey> shortcuts, ISession session)
        {
            // ToDictionary throws if two shortcuts point at the same repository id.
            var repositoryIdsToShortcutKeys = shortcuts.ToDictionary(s => s.Repository.Id, s => s);
            var repositoryIds = repositoryIdsToShortcutKeys.Keys;
            // The subquery finds each repository's largest revision number, and the join returns
            // that revision's repository and user as entity columns.
            var sql =
                @"SELECT {rep.*}, {u.*}
                FROM valdero_Revision rev
                INNER JOIN valdero_Repository rep ON rep.Id = rev.RepositoryId
                INNER JOIN valdero_User u ON u.Id = rev.UserId
                INNER JOIN (
                    SELECT RepositoryId, MAX(Number) AS MaxNumber
                    FROM valdero_Revision
                    WHERE RepositoryId IN (:RepositoryIds)
                    GROUP BY RepositoryId
                ) sq ON rev.RepositoryId = sq.RepositoryId AND rev.Number = sq.MaxNumber";

            var revisions = await session.CreateSQLQuery(sql)
              .AddEntity("rep", typeof(Repository))
              .AddEntity("u", typeof(User))
              .SetParameterList("RepositoryIds", repositoryIds)
              .ListAsync<object[]>();

            var retVal = new Dictionary<string, User>();
            foreach (var queryResult in revisions)
            {
                var repo = (Repository)queryResult[0];
                var user = (User)queryResult[1];
                // Rows whose repository is not among the requested ones are skipped, and TryAdd
                // keeps the first user if a shortcut comes back twice.
                if (repo == null || user == null || !repositoryIdsToShortcutKeys.TryGetValue(repo.Id, out var shortcutKey)) continue;
                retVal.TryAdd(shortcutKey.Shortcut, user);
            }

            return retVal;
        }

        public static Revision GetRevision(ISession session, Guid repoId, int number) => session.QueryOver<Revision>().Where(x => x.RepositoryId == repoId && x.Number == number).Take(1).SingleOrDefault();

        /// <summary>
        /// Takes the newest revisions up to the limit, then reverses them: numbers 1–10 with
        /// startRev 3 and limit 4 give 10,9,8,7, returned as 7,8,9,10.
        /// </summary>
        public static IEnumerable<Revision> GetAllRevisionsSince(ISession session, Guid repoId, int startRev, int limit) => session.QueryOver<Revision>().Where(x => x.RepositoryId == repoId && x.Number >= startRev).OrderBy(x => x.Number).Desc.Take(limit).List().Reverse();

        public static IEnumerable<Revision> GetRevisionsBetweenNumber(ISession session, Guid repoId, int startRev, int endRev, int limit)
        {
            var revisions = session.QueryOver<Revision>().Where(x => x.RepositoryId == repoId && x.Number >= startRev && x.Number <= endRev).OrderBy(x => x.Number).Asc.List();

            // The whole range is loaded and trimmed in memory to its last limit rows: range 1–10
            // with limit 3 skips 7 and returns 8,9,10; a limit of 0 returns nothing.
            return revisions.Count <= limit ? revisions : revisions.Skip(revisions.Count - limit);
        }

        public static IEnumerable<Revision> GetRevisionsBetweenTime(ISession session, Guid repoId, DateTime start, DateTime end, int limit)
        {
            // Filters on CreatedOn with both ends inclusive, but orders and trims by Number,
            // keeping the last limit rows as the number-range version does.
            var revisions =  session.QueryOver<Revision>().Where(x => x.RepositoryId == repoId && x.CreatedOn >= start && x.CreatedOn <= end).OrderBy(x => x.Number).Asc.List();

            return revisions.Count <= limit ? revisions : revisions.Skip(revisions.Count - limit);
        }

        public static IList<Guid> GetUserIdsByRepositoryId(ISession session, Guid repoId)
        {
            // Projects only the author id of each revision with DISTINCT, so each user appears
            // once however many revisions they made.
            return session
                .QueryOver<Revision>()
                .Where(x => x.RepositoryId == repoId)
                .Select(Projections.Distinct(Projections.ProjectionList().Add(Projections.Property("User.Id").As("User.Id"))))
                .List<Guid>();
        }

        /// <summary>
        /// Counts rows in the database without loading them.
        /// </summary>
        public static int GetRevisionCount(ISession session, Guid repoId) => session.QueryOver<Revision>().Where(x => x.RepositoryId == repoId).RowCount();

        public static IEnumerable<Revision> GetPaginatedRevisions(ISession session, Guid repoId, int startingRecord, int numResults, SortByColumn sortBy, bool sortDescending, int beforeRevision = 0)
        {
            var revisionQueryOver = session
                .QueryOver<Revision>()
                .Where(x => x.RepositoryId == repoId);

            switch (sortBy)
            {
                case SortByColumn.RevisionNumber:
                    revisionQueryOver = sortDescending ? revisionQueryOver.OrderBy(x => x.Number).Desc : revisionQueryOver.OrderBy(x => x.Number).Asc;
                    break;
                case SortByColumn.User:
                    User userAlias = null;
                    // Sorting by user joins the User row so the order can use its email.
                    revisionQueryOver = revisionQueryOver.JoinAlias(x => x.User, () => userAlias);
                    revisionQueryOver = sortDescending ? revisionQueryOver.OrderBy(() => userAlias.Email).Desc : revisionQueryOver.OrderBy(() => userAlias.Email).Asc;

                    //Always sort by revision number on top of user email so to have deterministic behavior when multiple revisions of the same user
                    revisionQueryOver = revisionQueryOver.OrderBy(x => x.Number).Desc;
                    break;
            }

            // With beforeRevision set, the page is taken from revisions numbered below it and
            // startingRecord is ignored; in both branches numResults 0 means no row limit.
            if (beforeRevision > 0)
            {
                revisionQueryOver = revisionQueryOver.Where(revision => revision.Number < beforeRevision);

                if (numResults == 0) //0 is code for max
                    return revisionQueryOver.List();

                return revisionQueryOver.Take(numResults).List();
            }

            if (numResults == 0) //0 is code for Max
                return revisionQueryOver.Skip(startingRecord).List();

            return revisionQueryOver.Skip(startingRecord).Take(numResults).List();
        }
    }
}
