/*
 * Tracks the last time each user viewed the comments of an issue under a given shortcut, one row
 * per user, shortcut and issue. The readers filter by shortcut and user through QueryOver. The
 * writers use raw SQL upserts whose text depends on the configured dialect, either for one issue
 * or for every issue reached from a set of shortcuts through the package-info table. The delete
 * overloads all end in one bulk delete by issue id. Nothing here commits; the caller's ISession
 * carries the writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ValdeRo.Config;
using ValdeRo.Utility;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace ValdeRo.Model.NH
{
    public class UserIssueRead
    {
        public virtual int Identity { get; set; }
        
        public virtual Guid UserId { get; set; }
        
        public virtual Guid ShortcutId { get; set; }
        
        public virtual Guid IssueId { get; set; }
        
        public virtual DateTime CommentsLastViewed { get; set; }
        
        public virtual DateTime CreatedOn { get; set; }
        
        public virtual DateTime? ModifiedOn { get; set; }

        public static IEnumerable<UserIssueRead> GetAllForShortcut(Guid shortcutId, ISession session)
        {
            return session.QueryOver<UserIssueRead>().Where(p => p.ShortcutId == shortcutId).List();
        }

        public static IEnumerable<UserIssueRead> GetAllForShortcutUser(Guid shortcutId, Guid userId, ISession session)
        {
            return session.QueryOver<UserIssueRead>().Where(p => p.ShortcutId == shortcutId && p.UserId == userId).List();
        }

        public static IEnumerable<UserIssueRead> GetAllForShortcutsUser(List<Guid> shortcutIds, Guid userId, ISession session)
        {
            return session.QueryOver<UserIssueRead>()
                .Where(p => p.ShortcutId.IsIn(shortcutIds) && p.UserId == userId).List();
        }

        public static void CreateOrUpdateUserShortcutComment(Guid userId, Guid shortcutId, Guid issueId,
            DateTime dateTime, ISession session)
        {
            // MySQL uses one INSERT with ON DUPLICATE KEY UPDATE. Other dialects run UPDATE and
            // then INSERT only if @@ROWCOUNT is 0. Only the update path touches ModifiedOn.
            var sql = AxConfig.Current.DbDialect == DbDialect.MySQL ? @"INSERT INTO valdero_UserIssueRead
                    (UserId, ShortcutId, IssueId, CommentsLastViewed)
                VALUES
                    (:UserId, :ShortcutId, :IssueId, :CommentsLastViewed)
                ON DUPLICATE KEY UPDATE
                    CommentsLastViewed = :CommentsLastViewed,
                    ModifiedOn = :Now;"
                : @"UPDATE valdero_UserIssueRead
                  SET 
                    CommentsLastViewed=:CommentsLastViewed,
                    ModifiedOn = :Now 
                  WHERE 
                    UserId=:UserId AND ShortcutId=:ShortcutId AND IssueId=:IssueId
                IF @@ROWCOUNT = 0
                INSERT INTO 
                    valdero_UserIssueRead (UserId, ShortcutId, IssueId, CommentsLastViewed) 
                VALUES 
                    (:UserId, :ShortcutId, :IssueId, :CommentsLastViewed)";
            var query = session.CreateSQLQuery(sql);

            query.SetGuid("UserId", userId);
            query.SetGuid("ShortcutId", shortcutId);
            query.SetGuid("IssueId", issueId);
            // dateTime is stored as given, while ModifiedOn uses the UTC clock, so the caller
            // decides which clock CommentsLastViewed follows.
            query.SetDateTime("CommentsLastViewed", dateTime);
            query.SetDateTime("Now", DateTime.UtcNow);

            query.ExecuteUpdate();
        }

        public static void UpdateUserLastViewedCommentTime(
            User user,
            ShortcutKey shortcutKey,
            Issue issue,
            DateTime lastViewedCommentTime,
            ISession session)
        {
            // A null user returns without writing. shortcutKey and issue are read without a null
            // check, so they must be set.
            if (user == null)
                return;

            CreateOrUpdateUserShortcutComment(user.Id, shortcutKey.Id, issue.Id, lastViewedCommentTime, session);
        }

        public static void MarkAllShortcutsAsUserViewedAllComments(Guid userId, IEnumerable<ShortcutKey> shortcuts,
            DateTime timestamp, ISession session, Guid? pageId = null)
        {
            // Null or empty input returns before any SQL runs, which also keeps the ShortcutIds IN
            // list from being empty.
            if (shortcuts == null || !shortcuts.Any())
            {
                return;
            }

            // On MySQL, this one statement both inserts missing rows and refreshes existing ones,
            // for every issue whose package info points at one of the shortcuts. On other
            // dialects, it only updates rows the user already has, and insertMissing adds the
            // rest.
            string updateExisting = AxConfig.Current.DbDialect == DbDialect.MySQL ? @"INSERT INTO valdero_UserIssueRead (UserId, ShortcutId, IssueId, CommentsLastViewed)
                    SELECT :UserId, sk.id as ShortcutId, i.id AS IssueId, :Timestamp FROM valdero_Issue AS i
                    INNER JOIN valdero_PrototypePackageInfo AS ppi ON i.PackageInfoId = ppi.id
                    INNER JOIN valdero_ShortcutKey AS sk ON ppi.ShortcutId = sk.id
                    WHERE sk.id in (:ShortcutIds) AND
                          (:PageId=:EmptyId OR ppi.PackageId=:PageId)
            ON DUPLICATE KEY UPDATE
                CommentsLastViewed = :Timestamp,
                ModifiedOn = :Now"
                : @"UPDATE usc
                SET usc.CommentsLastViewed = :Timestamp,
                    usc.ModifiedOn = :Now
            FROM valdero_UserIssueRead usc
                INNER JOIN valdero_ShortcutKey sk ON usc.ShortcutId = sk.id
                INNER JOIN valdero_Issue AS i ON usc.IssueId = i.id
                INNER JOIN valdero_PrototypePackageInfo AS ppi ON i.PackageInfoId = ppi.id AND sk.id = ppi.ShortcutId
            WHERE
                usc.UserId=:UserId AND 
                usc.ShortcutId in (:ShortcutIds) AND
                (:PageId=:EmptyId OR ppi.PackageId=:PageId)";

            // This is empty on MySQL because the upsert already inserts. Elsewhere, it inserts a
            // row only for issue and shortcut pairs where the COUNT subquery finds no row for this
            // user.
            string insertMissing = AxConfig.Current.DbDialect == DbDialect.MySQL ? "" : @"INSERT INTO valdero_UserIssueRead (UserId, ShortcutId, IssueId, CommentsLastViewed)
                        SELECT :UserId, sk.id as ShortcutId, i.id AS IssueId, :Timestamp FROM valdero_Issue AS i
                            INNER JOIN valdero_PrototypePackageInfo AS ppi ON i.PackageInfoId = ppi.id
                            INNER JOIN valdero_ShortcutKey AS sk ON ppi.ShortcutId = sk.id
                        WHERE sk.id in (:ShortcutIds) AND
                            0 = (SELECT COUNT([identity]) FROM valdero_UserIssueRead WHERE UserId=:UserId AND IssueId=i.id AND ShortcutId=sk.id) AND
                            (:PageId=:EmptyId OR ppi.PackageId=:PageId)";
            
            // The update runs before the insert, so rows inserted in this call are not updated
            // again. An empty statement is skipped.
            foreach (var sql in new List<string>() { updateExisting, insertMissing })
            {
                if (string.IsNullOrEmpty(sql))
                {
                    continue;
                }
            
                var query = session.CreateSQLQuery(sql);            
                query.SetGuid("UserId", userId);
                query.SetDateTime("Timestamp", timestamp);
                query.SetParameterList("ShortcutIds", shortcuts.Select(s => s.Id));
                query.SetGuid("EmptyId", Guid.Empty);
                // A null pageId becomes Guid.Empty, which equals :EmptyId, so the page test is
                // true for every row. With a page id, only issues whose package info has that
                // PackageId are touched.
                query.SetGuid("PageId", pageId.HasValue ? pageId.Value : Guid.Empty);
            
                // Only the update statement names :Now, so the parameter is bound only when the
                // parsed query declares it.
                if (query.NamedParameters.Any(x => x.Equals("Now")))
                {
                    query.SetDateTime("Now", DateTime.UtcNow);
                }
            
                query.ExecuteUpdate();                
            }
        }

        /// <summary>
        /// Wraps the single id in a list so that every overload ends in the same bulk delete.
        /// </summary>
        public static void DeleteForIssue(Guid issueId, ISession session)
        {
            DeleteForIssue(new List<Guid> {issueId}, session);
        }

        public static void DeleteForIssue(IEnumerable<Issue> issues, ISession session)
        {
            DeleteForIssue(issues.Select(x => x.Id), session);
        }

        public static void DeleteForIssue(IEnumerable<Guid> issueIds, ISession session)
        {
            // Contains on the id sequence becomes an SQL IN list, and the delete runs in the
            // database without loading rows.
            session.Query<UserIssueRead>().Where(p => issueIds.Contains(p.IssueId)).Delete();
        }
        
        public static void DeleteForIssueUser(Guid issueId, Guid userId, ISession session)
        {
            // Removes only this user's rows for the issue, across all shortcuts.
            session.Query<UserIssueRead>().Where(p => p.IssueId == issueId && p.UserId == userId).Delete();
        }
    }
}
