/*
 * Stores file contents as rows identified by a bucket and a file key, with static helpers that
 * read, write, copy and delete these rows through a session the caller supplies. All queries and
 * deletes share three private filter builders: one bucket with an optional exact key, one bucket
 * with a set of keys, and one bucket with a key prefix. Deletes run as NHibernate LINQ bulk
 * deletes against the database. New rows go through SaveAsync, while a loaded row is changed in
 * place, so writes take effect when the caller flushes or commits the session.
 */
using NHibernate;
using NHibernate.Linq;
using System.Linq.Expressions;

namespace ValdeRo.Model.NH
{
    public class FileStorageItem : IdObject
    {
        public virtual string Bucket { get; set; }
        public virtual string FileKey { get; set; }

        public virtual string ContentType { get; set; }
        public virtual byte[] Content { get; set; }

        /// <summary>
        /// SingleOrDefaultAsync returns null when no row matches and throws when more than one row
        /// has the same bucket and key.
        /// </summary>
        public static Task<FileStorageItem> GetFileAsync(string bucket, string key, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FileFilter(bucket, key)).SingleOrDefaultAsync();
        }

        public static Task<List<FileStorageItem>> GetFilesAsync(string bucket, IEnumerable<string> keys, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FilesFilter(bucket, keys)).ToListAsync();
        }

        public static Task<List<FileStorageItem>> GetFilesByPrefixAsync(string bucket, string prefix, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FilesByPrefixFilter(bucket, prefix)).ToListAsync();
        }

        public static Task<List<FileStorageItem>> GetFilesByBucketAsync(string bucket, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FileFilter(bucket)).ToListAsync();
        }

        public static Task DeleteFileAsync(string bucket, string key, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FileFilter(bucket, key)).DeleteAsync();
        }

        public static Task DeleteFilesAsync(string bucket, IEnumerable<string> keys, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FilesFilter(bucket, keys)).DeleteAsync();
        }


        /// <summary>
        /// key is used as a prefix, so "docs/" removes "docs/a" and "docs/b/c", and "docs" without
        /// the slash would also remove "docsx".
        /// </summary>
        public static Task DeleteAllFolderFilesAsync(string bucket, string key, ISession session)
        {
            return session.Query<FileStorageItem>().Where(FilesByPrefixFilter(bucket, key)).DeleteAsync();
        }


        /// <summary>
        /// An existing row is only changed in place and relies on session tracking; a null or empty
        /// contentType sets ContentType to "", replacing any earlier value.
        /// </summary>
        public static async Task SetFileContentAsync(string bucket, string key, byte[] content, ISession session, string? contentType = null, bool createIfFileMissing = true)
        {
            var item = await GetFileAsync(bucket, key, session);
            bool saveNew = false;
            if (item == null)
            {
                if (!createIfFileMissing)
                    return;
                // With createIfFileMissing false and no row found, the method returns without
                // doing anything.
                saveNew = true;
                item = new FileStorageItem { Bucket = bucket, FileKey = key };
            }

            item.Content = content;
            if (!string.IsNullOrEmpty(contentType))
                item.ContentType = contentType;
            else
                item.ContentType = "";

            if (saveNew)
                await session.SaveAsync(item);
        }

        /// <summary>
        /// Returns false when the source row is missing; otherwise it saves a new row for the
        /// destination that points to the same byte array as the source.
        /// </summary>
        public static async Task<bool> CopyFileAsync(string srcBucket, string srcKey, string destBucket, string destKey, ISession session)
        {
            var item = await GetFileAsync(srcBucket, srcKey, session);
            if (item == null)
                return false;

            var newItem = new FileStorageItem
            {
                Bucket = destBucket,
                FileKey = destKey,
                ContentType = item.ContentType,
                Content = item.Content
            };

            await session.SaveAsync(newItem);
            return true;
        }


        private static Expression<Func<FileStorageItem, bool>> FileFilter(string bucket, string? key = null)
        {
            // A null key matches every file in the bucket, which is how GetFilesByBucketAsync
            // lists a whole bucket.
            return file => file.Bucket == bucket && (key == null || file.FileKey == key);
        }

        private static Expression<Func<FileStorageItem, bool>> FilesFilter(string bucket, IEnumerable<string> keys)
        {
            return file => file.Bucket == bucket && keys.Contains(file.FileKey);
        }

        private static Expression<Func<FileStorageItem, bool>> FilesByPrefixFilter(string bucket, string prefix)
        {
            // IndexOf(prefix) == 0 keeps only keys that start with prefix, so the prefix "img/"
            // matches "img/1.png" but not "old/img/1.png".
            return file => file.Bucket == bucket && file.FileKey.IndexOf(prefix) == 0;
        }
    }
}
