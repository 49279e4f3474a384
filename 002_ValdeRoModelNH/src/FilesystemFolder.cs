using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A folder of the older filesystem layout, addressed by its path: "/" for the root, "/a/b/"
    /// below it. FilesystemEntry rows sit in these folders; FilesystemNodeConverter moves both into
    /// FilesystemNodes.
    /// </summary>
    public class FilesystemFolder : IdObject, ISoftDelete
    {
        public virtual Filesystem Filesystem { get; set; }
        public virtual string Path { get; set; }
        public virtual DateTime? ModifiedOn { get; set; }
        public virtual DateTime? DeletedOn { get; set; }

        /// <summary>
        /// Every folder below the given one at any depth, found by path prefix within its filesystem.
        /// </summary>
        public static IList<FilesystemFolder> GetAllSubfolders(FilesystemFolder fsFolder, bool includeDeleted, ISession session)
        {
            var query = session.QueryOver<FilesystemFolder>()
                .Where(folder => folder.Filesystem == fsFolder.Filesystem && folder.Id != fsFolder.Id)
                .WhereRestrictionOn(folder => folder.Path).IsLike(fsFolder.Path, MatchMode.Start);

            if (!includeDeleted)
            {
                query = query.Where(folder => folder.DeletedOn == null);
            }

            return query.List();
        }
    }
}
