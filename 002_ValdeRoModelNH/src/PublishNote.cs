using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using NHibernate.SqlCommand;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// A publish note records one publish of a shortcut by a user, with an optional description;
    /// CreatedOn orders notes for paging and for finding the latest publisher.
    /// </summary>
    public class PublishNote : IdObject
    {
        public virtual Guid UserId { get; set; }

        /// <summary>
        /// Copied from the shortcut's target prototype when the note is created, so it keeps the
        /// prototype the shortcut pointed at when it was published.
        /// </summary>
        public virtual Guid PrototypeId { get; set; }

        public virtual ShortcutKey Shortcut { get; set; }

        public virtual string Description { get; set; }

        public enum SortByColumn { CreatedOn }

        /// <summary>
        /// Create a publish note
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="shortcut"></param>
        /// <param name="description"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static PublishNote Create(Guid userId, ShortcutKey shortcut, string description, ISession session)
        {
            // Throws if shortcut or its TargetPrototype is null, because the prototype id is read
            // before anything is saved.
            var publishNote = new PublishNote
            {
                UserId = userId,
                PrototypeId = shortcut.TargetPrototype.Id,
                Shortcut = shortcut,
                Description = description,
            };
            // Save only attaches the note to the session; the insert is flushed with the session
            // or its transaction.
            session.Save(publishNote);

            return publishNote;
        }

        public static int GetPublishNoteCount(ISession session, ShortcutKey shortcut)
        {
            return QueryAllPublishNotes(session, shortcut).RowCount();
        }

        /// <summary>
        /// Get user IDs associated with distinct publish notes for a given shortcut ID
        /// </summary>
        /// <param name="session"></param>
        /// <param name="shortcut"></param>
        /// <returns></returns>
        public static IList<Guid> GetUserIdsByShortcutId(ISession session, ShortcutKey shortcut)
        {
            var publishNoteQuery = QueryAllPublishNotes(session, shortcut);

            // Select only distinct user ids
            var projections = Projections.ProjectionList()
                                         .Add(Projections.Property<PublishNote>(x => x.UserId).As("UserId"));
            // Distinct is applied to the whole projection list, so several notes by the same user
            // give one id.
            var distinctProjection = Projections.Distinct(projections);

            return publishNoteQuery.Select(distinctProjection).List<Guid>();
        }

        /// <summary>
        /// Get the publish notes for the given shortcut, bounding the start and amount returned
        /// </summary>
        /// <param name="session"></param> NHibernate session
        /// <param name="shortcut">ShortcutKey</param>
        /// <param name="startingRecord"></param>
        /// <param name="numResults"></param>
        /// <param name="sortBy"></param>
        /// <param name="sortDescending"></param>
        /// <returns></returns>
        public static IEnumerable<PublishNote> GetPaginatedPublishNotes(ISession session, ShortcutKey shortcut, int startingRecord, int numResults, SortByColumn sortBy, bool sortDescending, DateTime? untilTime = null)
        {
            // Paging rules: a numResults of 0 means no limit, a startingRecord of 0 or less means
            // no skip, and untilTime replaces the skip with a cutoff on CreatedOn.
            var publishNoteQuery = QueryAllPublishNotes(session, shortcut);

            // CreatedOn is the only sort column, so for any other value the order is left to the
            // database and paging may not be stable.
            if (sortBy == SortByColumn.CreatedOn)
            {
                publishNoteQuery = sortDescending ? publishNoteQuery.OrderBy(x => x.CreatedOn).Desc 
                                                  : publishNoteQuery.OrderBy(x => x.CreatedOn).Asc;
            }

            // With untilTime, startingRecord is ignored. The caller passes the CreatedOn of the
            // last note it has seen, and only strictly older notes are returned; this is keyset
            // paging for the descending sort.
            if (untilTime != null)
            {
                return numResults != 0 ? publishNoteQuery.Where(x => x.CreatedOn < untilTime)
                                                         .Take(numResults)
                                                         .List()
							                           : publishNoteQuery.Where(x => x.CreatedOn < untilTime)
                                                         .List();
            }

            return startingRecord > 0 ? numResults != 0 ? publishNoteQuery.Skip(startingRecord)
                                                                          .Take(numResults)
                                                                          .List() 
							                            : publishNoteQuery.Skip(startingRecord).List()
                                      : numResults != 0 ? publishNoteQuery.Take(numResults).List() 
                                                        : publishNoteQuery.List();
        }

        /// <summary>
        /// Get the publish notes from the shortcut
        /// </summary>
        /// <returns></returns>
        public static Task<IList<PublishNote>> GetFromShortcut(ShortcutKey shortcut, ISession session)
        {
            return session.QueryOver<PublishNote>().Where(x => x.Shortcut == shortcut).ListAsync();
        }

        /// <summary>
        /// Get all publish notes which have a non-empty description, and which match the given shortcut keys.
        /// </summary>
        /// <returns></returns>
        public static IList<PublishNote> GetNotEmptyFromShortcuts(IEnumerable<ShortcutKey> shortcuts, ISession session)
        {
            // Notes whose description is exactly empty are left out. A null description also fails
            // this test in SQL, so those notes are dropped as well. An empty shortcuts sequence
            // gives an empty IN list.
            return session.CreateCriteria<PublishNote>()
                .Add(Restrictions.In("Shortcut", shortcuts.ToArray()))
                .Add(Restrictions.Not(Restrictions.Eq("Description", string.Empty)))
                .List<PublishNote>();
        }

        /// <summary>
        /// Gets the publish note query from session for given shortcut
        /// </summary>
        /// <param name="session"></param>
        /// <param name="shortcut"></param>
        /// <returns></returns>
        private static IQueryOver<PublishNote, PublishNote> QueryAllPublishNotes(ISession session, ShortcutKey shortcut)
        {
            return session.QueryOver<PublishNote>()
                            .Where(publishNote => publishNote.Shortcut == shortcut);
        }

        /// <summary>
        /// Gets the publish notes by matching ids.
        /// </summary>
        /// <param name="publishNoteIds"></param>
        /// <param name="session"></param> 
        /// <returns></returns>
        public static IList<PublishNote> GetFromIds(List<Guid> publishNoteIds, ISession session)
        {
            // "id" is the mapped property name and is matched case-sensitively, so it must match
            // the IdObject mapping.
            return session.CreateCriteria<PublishNote>()
                .Add(Restrictions.In("id", publishNoteIds))
                .List<PublishNote>();
        }

        /// <summary>
        /// Gets the last publish user to press publish for given shortcut
        /// </summary>
        /// <param name="shortcut"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public static User GetLastPublishUser(ShortcutKey shortcut, ISession session)
        {
            User userAlias = null;
            PublishNote publishNoteAlias = null;

            // Join on UserId, since a note holds only the id and no mapped User; the newest note
            // wins, and the result is null when the shortcut has no notes.
            return session.QueryOver<User>(() => userAlias)
                                     .JoinEntityAlias(() => publishNoteAlias,
                                         () => userAlias.Id == publishNoteAlias.UserId,
                                         JoinType.InnerJoin)
                                     .Where(p => publishNoteAlias.Shortcut == shortcut)
                                     .OrderBy(o => publishNoteAlias.CreatedOn).Desc
                                     .Take(1)
                                     .SingleOrDefault();
        }

        /// <summary>
        /// Gets the most recent publish notes from the given shortcuts, and returns them as a dictionary of Shortcut->User key/value pairs 
        /// using ShortcutKey.Shortcut as the dictionary key.
        /// </summary>
        public async static Task<Dictionary<string, User>> GetShortcutsToLastPublishUsers(IEnumerable<ShortcutKey> shortcuts, NHibernate.ISession session)
        {
            // For each shortcut, the subquery finds its latest CreatedOn and joins back to the
            // note with that time. If two notes share that timestamp, both rows come back.
            const string queryString = @"SELECT {s.*}, {u.*}
                FROM valdero_PublishNote p
                INNER JOIN valdero_ShortcutKey s ON s.Id = p.ShortcutId
                INNER JOIN valdero_User u ON u.Id = p.UserId
                INNER JOIN (
                    SELECT ShortcutId, MAX(CreatedOn) AS MaxDate
                    FROM valdero_PublishNote
                    WHERE ShortcutId IN (:ShortcutIds)
                    GROUP BY ShortcutId
                ) sq ON p.ShortcutId = sq.ShortcutId AND p.CreatedOn = sq.MaxDate";

            // SetParameterList with an empty sequence gives an empty IN list, which some databases
            // reject, so callers should pass at least one shortcut.
            var results = await session.CreateSQLQuery(queryString)
                .AddEntity("s", typeof(ShortcutKey))
                .AddEntity("u", typeof(User))
                .SetParameterList("ShortcutIds", shortcuts.Select(s => s.Id))
                 .ListAsync<object[]>();

            var shortcutsToUsers = new Dictionary<string, User>();

            foreach (var objects in results)
            {
                var shortcut = (ShortcutKey)objects[0];
                var user = (User)objects[1];

                if (shortcut != null && user != null)
                {
                    // TryAdd keeps the first row when several notes share the newest timestamp, so
                    // the user picked in a tie depends on row order.
                    shortcutsToUsers.TryAdd(shortcut.Shortcut, user);
                }
            }

            return shortcutsToUsers;
        }
    }
}
