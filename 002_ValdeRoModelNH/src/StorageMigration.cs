/*
 * Records that a prototype, repository or storage bucket was migrated, together with the UTC time
 * of the migration. GetAll reads every record. Create saves a new record in its own transaction
 * and returns null instead of throwing when saving fails.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using ValdeRo.Utility;

namespace ValdeRo.Model.NH
{
    public class StorageMigration
    {
        public virtual int Id { get; set; }
        public virtual Guid? PrototypeId { get; set; }
        public virtual Guid? RepositoryId { get; set; }
        public virtual string BucketId { get; set; }
        public virtual DateTime MigratedOn { get; set; }



        public static IList<StorageMigration> GetAll(ISession session)
        {
            return session.QueryOver<StorageMigration>().List();
        }


        public static async System.Threading.Tasks.Task<StorageMigration> Create(ISession session,
            Guid? prototypeId = null, Guid? repositoryId = null, string bucketId = null)
        {
            var item = new StorageMigration
            {
                PrototypeId = prototypeId,
                RepositoryId = repositoryId,
                BucketId = bucketId,
                MigratedOn = DateTime.UtcNow
            };

            try
            {
                // If saving or committing throws, the transaction is disposed without a commit,
                // which makes NHibernate roll it back.
                using (var transaction = session.BeginTransaction())
                {
                    await session.SaveAsync(item);
                    await transaction.CommitAsync();
                }
            }
            catch (Exception e)
            {
                Log.Error("Unable to create StorageMigration item: ", e);
                // The error is logged and swallowed, so callers must check for null to find out
                // whether the record was stored.
                return null;
            }

            return item;
        }
    }
}
