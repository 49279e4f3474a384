/*
 * Stores per-user settings for a filesystem, currently a favorite flag, as one row per user and
 * filesystem pair. SetUserFavoriteFilesystem writes through raw SQL, using an upsert whose form
 * depends on the configured database dialect. The readers use QueryOver and the bulk delete uses
 * NHibernate LINQ. Every method works on the caller's ISession and none of them commits, so the
 * transaction stays with the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValdeRo.Config;
using ValdeRo.Utility;
using NHibernate;
using NHibernate.Criterion.Lambda;
using NHibernate.Linq;
using Expression = System.Linq.Expressions.Expression;

namespace ValdeRo.Model.NH
{
    public class UserFilesystemProperty
    {
        public virtual int Identity { get; set; }
        
        public virtual Guid UserId { get; set; }
        
        public virtual Guid FilesystemId { get; set; }
        
        public virtual bool? IsFavorite { get; set; }
        
        public virtual DateTime CreatedOn { get; set; }
        
        public virtual DateTime? ModifiedOn { get; set; }
        
        public static void SetUserFavoriteFilesystem(User user, Filesystem filesystem, bool isFavorite, ISession session)
        {
            // On MySQL, a single INSERT turns into an update through ON DUPLICATE KEY when the row
            // collides with a unique or primary key. On other dialects, the row is updated first
            // and inserted only when @@ROWCOUNT shows that no row was touched. Only the update
            // path writes ModifiedOn; the insert path does not set it.
            var command =
                AxConfig.Current.DbDialect == DbDialect.MySQL ? @"INSERT INTO valdero_UserFilesystemProperty
                    (UserId, FilesystemId, IsFavorite)
                VALUES
                    (:UserId, :FilesystemId, :IsFavorite)
                ON DUPLICATE KEY UPDATE
                    IsFavorite = :IsFavorite,
                    ModifiedOn = :Now;" : @"UPDATE valdero_UserFilesystemProperty 
                  SET 
                    IsFavorite=:IsFavorite,
                    ModifiedOn = :Now
                  WHERE
                    UserId=:UserId AND FilesystemId=:FilesystemId
                IF @@ROWCOUNT = 0
                INSERT INTO 
                    valdero_UserFilesystemProperty (UserId, FilesystemId, IsFavorite) 
                VALUES 
                    (:UserId, :FilesystemId, :IsFavorite)";

            var query = session.CreateSQLQuery(command);

            query.SetGuid("UserId", user.Id);
            query.SetGuid("FilesystemId", filesystem.Id);
            query.SetBoolean("IsFavorite", isFavorite);
            query.SetDateTime("Now", DateTime.UtcNow);

            query.ExecuteUpdate();
        }
        
        /// <summary>
        /// The result is keyed by FilesystemId, so two rows for the same user and filesystem make
        /// ToDictionary throw. A user with no rows gives an empty dictionary.
        /// </summary>
        public static Dictionary<Guid, UserFilesystemProperty> GetUserAllFilesystemsProperties(Guid userId, ISession session)
        {
            return session.QueryOver<UserFilesystemProperty>()
                .Where(item => item.UserId == userId)
                .List()
                .ToDictionary(x => x.FilesystemId);
        }
        
        /// <summary>
        /// Returns null when the user and filesystem pair has no row, and throws if more than one
        /// row matches.
        /// </summary>
        public static UserFilesystemProperty GetUserFilesystemProperties(Guid userId, Guid filesystemId, ISession session)
        {
            return session.QueryOver<UserFilesystemProperty>()
                .Where(item => item.UserId == userId && item.FilesystemId == filesystemId)
                .SingleOrDefault();
        }
        
        public static IEnumerable<UserFilesystemProperty> GetAllPropertiesForFilesystem(Guid filesystemId, ISession session)
        {
            return session.QueryOver<UserFilesystemProperty>().Where(item => item.FilesystemId == filesystemId).List();
        }

        public static IEnumerable<UserFilesystemProperty> GetAllPropertiesForFilesystems(List<Guid> filesystemIds, ISession session)
        {
            // The whole id list is sent as one SQL IN restriction on FilesystemId.
            return session.QueryOver<UserFilesystemProperty>().WhereRestrictionOn(item => item.FilesystemId)
                .IsIn(filesystemIds)
                .List();
        }

        public static int DeleteAllPropertiesByFilesystem(Guid filesystemId, ISession session)
        {
            // Runs as one bulk DELETE in the database without loading entities, and returns the
            // number of rows removed.
            return session.Query<UserFilesystemProperty>()
                .Where(item => item.FilesystemId == filesystemId).Delete();
        }
    }
}
