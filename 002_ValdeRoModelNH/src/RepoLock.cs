/*
 * Static query helpers that load per-package lock rows of a repository through an NHibernate
 * session. They return either all of a repository's locks or only those limited to given package
 * ids and, optionally, given lock ids. Each lock row records the repository, package and user
 * holding it.
 */
using NHibernate;
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// RepoLock represents a single page being locked.
    /// (The entire repository is not locked.)
    /// </summary>
    public class RepoLock : IdObject
    {
        public virtual Guid RepositoryId { get; set; }
        public virtual Guid PackageId { get; set; }
        public virtual string UserEmail { get; set; }

        public virtual User User { get; set; }

        public class LockInfo
        {
            public Guid Id;
            public string UserEmail;
            public Guid UserId;
        }

        public static IEnumerable<RepoLock> GetAllLocksOfRepo(ISession session, Guid repoId)
        {
            return session.QueryOver<RepoLock>().Where(x => x.RepositoryId == repoId).List();
        }

        public static IEnumerable<RepoLock> GetLocks(ISession session, Guid repoId, IEnumerable<Guid> pkgs)
        {
            // Criteria name properties as strings, so renaming RepositoryId or PackageId breaks
            // this query only at run time; pkgs is enumerated once into a list for the IN clause.
            return session
                .CreateCriteria(typeof(RepoLock))
                .Add(Restrictions.Eq("RepositoryId", repoId))
                .Add(Restrictions.In("PackageId", pkgs.ToList()))
                .List<RepoLock>();
        }

        public static IEnumerable<RepoLock> GetUserLocks(ISession session, Guid repoId, IEnumerable<Guid> pkgs, IEnumerable<Guid> dbIds)
        {
            return session
                .CreateCriteria(typeof(RepoLock))
                .Add(Restrictions.Eq("RepositoryId", repoId))
                .Add(Restrictions.In("PackageId", pkgs.ToList()))
                .Add(Restrictions.In("Id", dbIds.ToList()))
                .List<RepoLock>();
        }
    }
}
