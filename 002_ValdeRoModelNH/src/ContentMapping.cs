using System;
using NHibernate.Linq;
using NHibernate;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A content mapping maps a logical location/URL in the system (maps to a shortcut) to a physical
    /// location on the store file system.
    /// </summary>
    public class ContentMapping : IdObject
    {
        // Logical location/URL that is mapped to the physical content item
        private string _Path;
        public virtual ShortcutKey Shortcut { get; set; }

        // Link to the content item (and in turn to the physical location on disk)
        public virtual ContentItem ContentItem { get; set; }

        /// <summary>
        /// Setting Path always recomputes PathHash, so PathHash tracks Path as long as it is not
        /// assigned directly afterwards. A null path throws in Encoding.UTF8.GetBytes.
        /// </summary>
        public virtual string Path
        {
            get { return _Path; }
            set
            {
                _Path = value;

                // Whenever the path changes, update the hash as well.
                // We only use the first 16-bytes, to avoid using the full 32 bytes of SHA256
                SHA256CryptoServiceProvider Check = new SHA256CryptoServiceProvider();

                // The SHA-256 digest is 32 bytes and only bytes 0 to 15 are kept, so PathHash is
                // always 16 bytes. Two paths with equal first halves of their digests would share
                // a PathHash.
                PathHash = new List<byte>(Check.ComputeHash(Encoding.UTF8.GetBytes(_Path))).GetRange(0, 16).ToArray();
            }
        }

        // Hash of the above path
        public virtual byte[] PathHash { get; set; }

        /// <summary>
        /// Get an issue comment from a unique ID
        /// </summary>
        /// <param name="id">The unique ID of the issue comment</param>
        /// <param name="session">Database session used to interact with the database</param>
        /// <returns>An issue comment object for the requested ID</returns>
        public static IssueComment GetFromId(Guid id, ISession session)
        {
            // Queries the IssueComment table, not ContentMapping. UniqueResult returns null when
            // no row matches and throws on several matches.
            return session.CreateCriteria<IssueComment>()
                .Add(NHibernate.Criterion.Restrictions.Eq("id", id))
                .UniqueResult<IssueComment>();
        }

    }
}
