using System;
using NHibernate.Linq;
using NHibernate;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A content item has a physical folder and file on disk.
    /// </summary>
    public class ContentItem:IdObject
    {
        /// <summary>
        /// Size of the file in bytes.
        /// </summary>
        public virtual int FileSize { get; set; }

        /// <summary>
        /// Hash of the file content.
        /// </summary>
        public virtual byte[] FileHash { get; set; }

        
        /// <summary>
        /// Get an issue comment from a unique ID
        /// </summary>
        /// <param name="id">The unique ID of the issue comment</param>
        /// <param name="session">Database session used to interact with the database</param>
        /// <returns>An issue comment object for the requested ID</returns>
        public static IssueComment GetFromId(Guid id, ISession session)
        {
            // Queries the IssueComment table by its "id" property, not ContentItem. UniqueResult
            // returns null when no row matches and throws when more than one row does.
            return session.CreateCriteria<IssueComment>()
                .Add(NHibernate.Criterion.Restrictions.Eq("id", id))
                .UniqueResult<IssueComment>();
        }

    }
}
