/*
 * Persisted pairing of a repository id with a revision number, plus a query that loads every such
 * row for one repository.
 */
using NHibernate;
using System;
using System.Collections.Generic;

namespace ValdeRo.Model.NH
{
    public class RepoTransaction : IdObject
    {
        public virtual Guid RepositoryId { get; set; }
        public virtual int RevisionNumber { get; set; }

        public static IEnumerable<RepoTransaction> GetAllRepoTransactions(ISession session, Guid repoId)
        {
            return session.QueryOver<RepoTransaction>().Where(x => x.RepositoryId == repoId).List();
        }
    }
}
