/*
 * Records which shortcuts a user has opened and reads them back. Create stores a row for a user
 * and shortcut stamped with the UTC time. GetRecentsByUser joins those rows to the filesystem
 * entry, folder, filesystem, share and sub instance through which the user can reach the shortcut,
 * and keeps one row per location with the highest Identity. It returns the loaded Recent entities
 * paired with RecentInfo. GetAllForShortcut and DeleteByShortcut act on every user's rows for one
 * shortcut.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using ValdeRo.Model.NH;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Keyed by the integer Identity, which GetRecentsByUser also uses to rank rows.
    /// </summary>
    public class Recent
    {

        /// <summary>
        /// GetRecentsByUser treats a larger Identity as more recent: it groups by the maximum
        /// Identity and orders by it descending, not by Date.
        /// </summary>
        public virtual int Identity { get; set; }

        public virtual ShortcutKey ShortcutKey { get; set; }

        public virtual Guid UserId { get; set; }

        /// <summary>
        /// Set to DateTime.UtcNow in Create and not read by any query in this class.
        /// </summary>
        public virtual DateTime Date { get; set; }

        /// <summary>
        /// Gets maximum of 10 recents for a user.
        /// Capped at 10 entries as a current console requirement, otherwise it could be increased to a larger
        /// limit (i.e. 20) and the console recents can show the truncated list
        /// </summary>
        /// <param name="user"></param>
        /// <param name="fileType"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public static Dictionary<Recent, RecentInfo> GetRecentsByUser(User user, ISession session, FileType[] fileType = null, int limit = 10)
        {
            // These aliases stay null; NHibernate reads them only inside the lambdas to name
            // joined tables, and the projection below takes its columns from them.
            Recent recentAlias = null;
            ShortcutKey shortcutKeyAlias = null;
            FilesystemNode fsEntryAlias = null;
            FilesystemNode fsFolderAlias = null;
            FilesystemNode fsParentFolderAlias = null;
            Filesystem fsAlias = null;
            SharedFilesystemMapping sharedFsAlias = null;
            var utsAlias = null as UserToSubInstance;
            var subInstanceAlias = null as SubInstance;

            // The inner joins require the shortcut to be the target of a filesystem entry that has
            // a parent folder and a filesystem. The grandparent folder, this user's accepted share
            // and the user's sub instance membership are left joins, so their columns may be null.
            // The Where keeps only this user's rows where nothing in the chain is deleted. It also
            // requires that the user owns the filesystem, has an accepted share of it, or holds
            // one of the three admin types in the shortcut's sub instance.
            IQueryOver<Recent,Recent> recentQuery = 
                          session.QueryOver(() => recentAlias)
                          .JoinAlias(() => recentAlias.ShortcutKey, () => shortcutKeyAlias)
                          .JoinEntityAlias(() => fsEntryAlias, 
                                           () => recentAlias.ShortcutKey == fsEntryAlias.TargetShortcut, 
                                           JoinType.InnerJoin)
                          .JoinAlias(() => fsEntryAlias.Parent, () => fsFolderAlias)
                          .JoinAlias(() => fsFolderAlias.Parent, () => fsParentFolderAlias, JoinType.LeftOuterJoin)
                          .JoinAlias(() => fsFolderAlias.Filesystem, () => fsAlias)
                          .JoinEntityAlias(() => sharedFsAlias, 
                                           () => fsFolderAlias.Filesystem == sharedFsAlias.Filesystem && 
                                                 sharedFsAlias.User.Id == user.Id && 
                                                 sharedFsAlias.Accepted == true, 
                                           JoinType.LeftOuterJoin)
                          .JoinEntityAlias(() => utsAlias,
                                           () => utsAlias.UserId == user.Id && utsAlias.SubInstance.Id == shortcutKeyAlias.SubInstanceId,
                                           JoinType.LeftOuterJoin)
                          .JoinEntityAlias(() => subInstanceAlias,
                                           () => utsAlias.SubInstance.Id == subInstanceAlias.Id,
                                           JoinType.LeftOuterJoin)
                          .Where(r => fsAlias.DeletedOn == null && 
                                      fsFolderAlias.DeletedOn == null && 
                                      fsEntryAlias.DeletedOn == null && 
                                      recentAlias.UserId == user.Id && 
                                      shortcutKeyAlias.DeletedOn == null && 
                                      (fsAlias.User.Id == user.Id || 
                                      sharedFsAlias.User.Id == user.Id ||
                                      utsAlias.Type == User.UserType.SubInstanceSuperAdmin ||
                                      utsAlias.Type == User.UserType.SubInstanceAdmin ||
                                      utsAlias.Type == User.UserType.SubInstanceTechnicalAdmin));

            // A null or empty array means no type filter.
            if (fileType != null && fileType.Any())
                recentQuery = recentQuery.Where(r => shortcutKeyAlias.Type.IsIn(fileType));

            // Grouping by shortcut and location collapses repeated visits into one row that
            // carries the maximum Identity. The column order is 0 shortcut id, 1 viewer, 2 and 3
            // sub instance id and name, 4 and 5 filesystem, 6 and 7 folder, 8 the folder's
            // grandparent identity, 9 max Identity and 10 viewer again. The casts below depend on
            // this order, so adding or reordering a SelectGroup shifts every index after it.
            recentQuery = recentQuery.SelectList(list => list.SelectGroup(r => r.ShortcutKey.Id)
                                                              .SelectGroup(r => sharedFsAlias.Viewer)
                                                              .SelectGroup(() => subInstanceAlias.Id)
                                                              .SelectGroup(() => subInstanceAlias.Name)
                                                              .SelectGroup(() => fsAlias.Id)
                                                              .SelectGroup(() => fsAlias.Name)
                                                              .SelectGroup(() => fsFolderAlias.Id)
                                                              .SelectGroup(() => fsFolderAlias.Name)
                                                              .SelectGroup(() => fsParentFolderAlias.Parent.Identity)
                                                              .SelectMax(r => r.Identity).WithAlias(() => recentAlias.Identity)
                                                              .Select(() =>sharedFsAlias.Viewer))
                                    .OrderByAlias(() => recentAlias.Identity).Desc;

            // Take applies after grouping and ordering, so limit caps distinct groups: limit 10
            // yields at most 10 entries. A missing sub instance falls back to
            // SubInstance.AXSHARE_SUBINSTANCE_ID, and a missing share gives IsViewer false.
            // HasGrandParent is true only when column 8 is non-null. ToDictionary throws if two
            // groups report the same Identity.
            var recentIdToInfo = recentQuery.Take(limit).List<object[]>()
                .Select(props => new
                                         {
                                             OrganizationId = (Guid?)props[2],
                                             OrganizationName = (string)props[3],
                                             FilesystemId = (Guid)props[4],
                                             FilesystemName = (string)props[5],
                                             FolderId = (Guid)props[6],
                                             FolderName = (string)props[7],
                                             GrandParentIdentity = (int?)props[8],
                                             Id = (int)props[9],
                                             IsViewer = (bool?)props[10]
                                         })
                                    .ToDictionary(c => c.Id, c => new RecentInfo()
                                    {
                                        IsViewer = c.IsViewer ?? false,
                                        OrganizationId = c.OrganizationId ?? SubInstance.AXSHARE_SUBINSTANCE_ID,
                                        OrganizationName = c.OrganizationName,
                                        FilesystemId = c.FilesystemId,
                                        FilesystemName = c.FilesystemName,
                                        FolderId = c.FolderId,
                                        FolderName = c.FolderName,
                                        HasGrandParent = c.GrandParentIdentity != null,
                                    });

            // recentsIds is a lazy view over the dictionary keys, which NHibernate Linq turns into
            // an IN on Identity. This second query loads the full Recent entities so that the
            // returned keys are mapped objects, and it pairs each entity with its RecentInfo by
            // Identity.
            var recentsIds = recentIdToInfo.Select(c => c.Key);
            return session.Query<Recent>().Where(recent => recentsIds.Contains(recent.Identity))
                                .OrderByDescending(recent => recent.Identity)
                                .ToDictionary(r => r, r => recentIdToInfo[r.Identity]);
        }

        /// <summary>
        /// Gets all recents for a shortcut
        /// </summary>
        /// <param name="shortcutKey"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static IList<Recent> GetAllForShortcut(ShortcutKey shortcutKey, ISession session)
        {
            return session.QueryOver<Recent>().Where(recent => recent.ShortcutKey == shortcutKey).List();
        }

        /// <summary>
        /// Deletes all recents for a shortcut
        /// </summary>
        /// <param name="shortcutKey"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static int DeleteByShortcut(ShortcutKey shortcutKey, ISession session)
        {
            // Runs as a bulk delete in the database through NHibernate Linq, across all users, and
            // returns the number of rows removed.
            return session.Query<Recent>().Where(recent => recent.ShortcutKey == shortcutKey).Delete();
        }

        /// <summary>
        /// Create a new recent
        /// </summary>
        /// <returns></returns>
        public static Recent Create(Guid userId, ShortcutKey shortcutKey, ISession session)
        {
            Recent recent = new Recent
            {
                UserId = userId,
                ShortcutKey = shortcutKey,
                Date = DateTime.UtcNow,
            };

            // Only exceptions thrown by Save are caught. A failure is logged and reported as a
            // null return, so callers must check for null.
            try
            {
                session.Save(recent);
            }
            catch (Exception e)
            {
                Utility.Log.Error("Unable to create Recent: ", e);
                return null;
            }

            return recent;
        }
    }
}
