/*
 * Stores files as database rows through FileStorageItem, addressed by bucket and key, behind the
 * IStorageProvider interface. In on-prem mode with a root storage path, a FileStorage fallback
 * joins in: existence checks and reads try the database first and ask the fallback only on a miss,
 * deletes run on both, listings merge both, and copies pull a missing source from it. Uploads
 * write only to the database. Each database access opens its own session, and changes commit in a
 * transaction. Presigned URLs and multipart uploads are not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MimeMapping;
using NHibernate;
using ValdeRo.Config;

namespace ValdeRo.Model.NH
{
    public class DbStorage : IStorageProvider
    {
        /// <summary>
        /// Built on first use by FallbackProvider and then reused for the life of this instance.
        /// </summary>
        private IStorageProvider _fallbackProvider;

        /// <summary>
        /// Will return true if there is a secondary provider that has been configured.
        /// </summary>
        public bool UseFallbackProvider => (AxConfig.ON_PREM && !string.IsNullOrEmpty(AxConfig.Current.RootStoragePath));

        /// <summary>
        /// Return a fallback storage provider. This will return null unless the site is running in on prem mode with a root storage path. In this configuration if files are
        /// not located in the DB they will be looked for in the configured folder.
        /// </summary>
        public IStorageProvider FallbackProvider
        {
            get
            {
                if (!UseFallbackProvider)
                {
                    return null;
                }

                // The mode check above runs on every access, so a provider created earlier is
                // hidden again if the mode changes.
                _fallbackProvider ??= new FileStorage();
                return _fallbackProvider;
            }
        }
        
        public async Task<bool> ExistsAsync(string filename, string bucket)
        {
            return await Task.Run(async () =>
            {
                // A database hit returns true at once; on a miss, the fallback answers when
                // configured, otherwise the result is false.
                FileStorageItem file = await GetFile(bucket, filename);
                if (file == null && UseFallbackProvider)
                {
                    return (await FallbackProvider.ExistsAsync(filename, bucket));
                }

                return (file != null);
            });
        }

        /// <summary>
        /// No separate cache exists here; this behaves exactly like ExistsAsync.
        /// </summary>
        public async Task<bool> ExistsAsyncCached(string filename, string bucket) { return await ExistsAsync(filename, bucket); }

        public async Task DeleteFileAsync(string bucket, string key)
        {
            using (ISession session = CreateSession())
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    // The database delete commits before the fallback delete starts, so if the
                    // fallback throws, the row is already gone.
                    await FileStorageItem.DeleteFileAsync(bucket, key, session);
                    tx.Commit();
                }
            }

            if (UseFallbackProvider)
            {
                await FallbackProvider.DeleteFileAsync(bucket, key);
            }
        }

        public async Task DeleteFilesAsync(string bucket, IEnumerable<string> keys)
        {
            using (ISession session = CreateSession())
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    // Same order as DeleteFileAsync: database rows first, then the fallback
                    // copies.
                    await FileStorageItem.DeleteFilesAsync(bucket, keys, session);
                    tx.Commit();
                }
            }

            if (UseFallbackProvider)
            {
                await FallbackProvider.DeleteFilesAsync(bucket, keys);
            }
        }

        public async Task DeleteFolderAsync(string bucket, string key, bool recursive = true)
        {
            using (ISession session = CreateSession())
            {
                using (ITransaction tx = session.BeginTransaction())
                {
                    // The recursive flag reaches only the fallback; the database call does not
                    // take it.
                    await FileStorageItem.DeleteAllFolderFilesAsync(bucket, key, session);
                    tx.Commit();
                }
            }

            if (UseFallbackProvider)
            {
                await FallbackProvider.DeleteFolderAsync(bucket, key, recursive);
            }
        }

        public async Task UploadFileAsync(string fileName, string bucket, string key, bool publicRead)
        {
            await Task.Run(async () =>
            {
                // A missing local file returns quietly without error or database change.
                if (!File.Exists(fileName)) { return; }
                // The whole file is read into memory and stored as one byte array.
                byte[] content = File.ReadAllBytes(fileName);
                // The MIME type is looked up from the key's extension, not from the local file
                // name.
                string mimeType = MimeUtility.GetMimeMapping(key);

                using (ISession session = CreateSession())
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        await FileStorageItem.SetFileContentAsync(bucket, key, content, session, mimeType);
                        tx.Commit();
                    }
                }
            });
        }

        public async Task UploadStringToFileAsync(string data, string bucket, string key)
        {
            await Task.Run(async () =>
            {
                // Text is stored as UTF-8 bytes and saved without a MIME type; GetFile later
                // derives one from the key when the row has none.
                byte[] content = System.Text.Encoding.UTF8.GetBytes(data);

                using (ISession session = CreateSession())
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        await FileStorageItem.SetFileContentAsync(bucket, key, content, session);
                        tx.Commit();
                    }
                }
            });
        }

        public async Task UploadStreamToFileAsync(Stream data, string bucket, string key, bool autoCloseStream = true)
        {
            await Task.Run(async () =>
            {
                // Rewinding stores the whole stream regardless of where the caller left it; the
                // stream must be seekable, and the int cast limits content to int.MaxValue bytes.
                data.Position = 0;
                using (BinaryReader br = new BinaryReader(data, System.Text.Encoding.UTF8, true))
                {
                    byte[] content = br.ReadBytes((int)data.Length);
                    using (ISession session = CreateSession())
                    {
                        using (ITransaction tx = session.BeginTransaction())
                        {
                            await FileStorageItem.SetFileContentAsync(bucket, key, content, session);
                            tx.Commit();
                        }
                    }
                }
                // The reader leaves the stream open; it is closed here only when autoCloseStream is true.
                if (autoCloseStream) { data.Close(); }
            });
        }

        public MultipartBundleUpload GetMultipartUpload(string bucket, string key)
        {
            // This member and both GetFileUrl overloads throw NotSupportedException on every call.
            throw new NotSupportedException();
        }

        public string GetFileUrl(string bucket, string key, int expirationSeconds, ValdeRo.Config.ContentDisposition disposition)
        {
            throw new NotSupportedException();
        }

        public string GetFileUrl(string bucket, string key, DateTime expireTime, ValdeRo.Config.ContentDisposition disposition, bool httpsProtocol = true)
        {
            throw new NotSupportedException();
        }

        public async Task DownloadFileAsync(string targetFilename, string bucket, string key, bool createDirectories = false)
        {
            await Task.Run(async () =>
            {
                // The fallback is consulted only after the database lookup misses; without one, a
                // miss throws.
                FileStorageItem file = await GetFile(bucket, key);
                if (file == null)
                {
                    if (UseFallbackProvider)
                    {
                        await FallbackProvider.DownloadFileAsync(targetFilename, bucket, key, createDirectories);
                        return;
                    }
                    else
                    {
                        throw new Exception($"File {bucket}/{key} not found.");
                    }
                }
                // Only with createDirectories is the parent folder made; otherwise a missing
                // folder makes the FileStream constructor throw.
                if (createDirectories)
                {
                    FileInfo fi = new FileInfo(targetFilename);
                    if (!fi.Directory.Exists) { fi.Directory.Create(); }
                }
                // FileMode.Create replaces any file already at the target path.
                using (FileStream fs = new FileStream(targetFilename, System.IO.FileMode.Create))
                {
                    await fs.WriteAsync(file.Content, 0, file.Content.Length);
                }
            });
        }

        public async Task<string> DownloadFileToStringAsync(string bucket, string key)
        {
            return await Task.Run(async () =>
            {
                FileStorageItem file = await GetFile(bucket, key);
                if (file == null)
                {
                    if (UseFallbackProvider)
                    {
                        return await FallbackProvider.DownloadFileToStringAsync(bucket, key);
                    }
                    else
                    {
                        throw new Exception($"File {bucket}/{key} not found.");
                    }
                }
                // Decoded as UTF-8, the same encoding UploadStringToFileAsync uses to store text.
                return System.Text.Encoding.UTF8.GetString(file.Content);
            });
        }

        /// <summary>
        /// The readOnly argument is forwarded to the fallback only; the database path does not use
        /// it.
        /// </summary>
        public async Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsync(string bucket, string key, bool readOnly = false)
        {
            return await Task.Run(async () =>
            {
                FileStorageItem file = await GetFile(bucket, key);
                if (file == null)
                {
                    if (UseFallbackProvider)
                    {
                        return await FallbackProvider.DownloadFileToStreamAsync(bucket, key, readOnly);
                    }
                    else
                    {
                        throw new Exception($"File {bucket}/{key} not found.");
                    }
                }

                // ContentType comes from the row, or from the key's extension when the row had
                // none (see GetFile).
                return (new MemoryStream(file.Content), file.ContentType);
            });
        }

        /// <summary>
        /// Unlike the other overload, this returns no content type.
        /// </summary>
        public async Task<MemoryStream> DownloadFileToStreamAsync(string bucket, string key, long startPosition, long length)
        {
            return await Task.Run(async () =>
            {
                FileStorageItem file = await GetFile(bucket, key);
                if (file == null)
                {
                    if (UseFallbackProvider)
                    {
                        return await FallbackProvider.DownloadFileToStreamAsync(bucket, key, startPosition, length);
                    }
                    else
                    {
                        throw new Exception($"File {bucket}/{key} not found.");
                    }
                }
                // Copies length bytes from startPosition: start 10 and length 5 return bytes 10 to
                // 14. A range past the end of the content makes Array.Copy throw.
                byte[] content = new byte[length];
                Array.Copy(file.Content, startPosition, content, 0, length);
                return new MemoryStream(content);
            });
        }

        public Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsyncCancellable(string bucket, string key, System.Threading.CancellationToken cancelToken)
        {
            // The cancellation token is ignored and the full download always runs.
            return DownloadFileToStreamAsync(bucket, key);
        }

        public async Task<IList<string>> ListAllFilesForPrefixAsync(string bucket, string prefix)
        {
            return await Task.Run(async () =>
            {
                using (ISession session = CreateSession())
                {
                    var dbFiles = await FileStorageItem.GetFilesByPrefixAsync(bucket, prefix, session);
                    List<string> fileKeys = dbFiles.Select(x => x.FileKey).ToList();
                    if (UseFallbackProvider)
                    {
                        var fileKeysAlt = (await FallbackProvider.ListAllFilesForPrefixAsync(bucket, prefix)).ToList();
                        if (fileKeysAlt.Count > 0)
                        {
                            // Union drops duplicates, so a key in both stores appears once, with
                            // database keys first in their original order.
                            fileKeys = fileKeys.Union(fileKeysAlt).ToList();
                        }
                    }
                    return fileKeys;
                }
            });
        }

        public async Task CopyObjectAsync(string srcBucket, string srcKey, string destBucket, string destKey)
        {
            await Task.Run(async () =>
            {
                using (ISession session = CreateSession())
                {
                    using (ITransaction tx = session.BeginTransaction())
                    {
                        // When the source is not in the database, its bytes are read from the
                        // fallback and stored again.
                        var success = await FileStorageItem.CopyFileAsync(srcBucket, srcKey, destBucket, destKey, session);
                        if (!success && UseFallbackProvider)
                        {
                            // Reads the whole source from the fallback into memory before writing
                            // it as a new row.
                            var content = (await FallbackProvider.DownloadFileToStreamAsync(srcBucket, srcKey, false)).Stream;
                            if (content != null)
                            {
                                var byteContent = content.ToArray();
                                // The MIME type is derived from the source key's extension.
                                var mimeType = MimeUtility.GetMimeMapping(srcKey);
                                await FileStorageItem.SetFileContentAsync(destBucket, destKey, byteContent, session, mimeType);
                            }
                        }

                        // When the source exists nowhere and no fallback is configured, this still
                        // commits and nothing is reported.
                        tx.Commit();
                    }
                }
            });
        }

        public async Task<string> DownloadResourceFileToStringAsync(string srcKey)
        {
            // Resource files use the bucket named by S3ResourcesBucket even though storage here is
            // the database.
            return await DownloadFileToStringAsync(AxConfig.Current.S3ResourcesBucket, srcKey);
        }

        public async Task<(Stream Stream, string ContentType)> DownloadResourceFileAsync(string srcKey)
        {
            var file = await DownloadFileToStreamAsync(AxConfig.Current.S3ResourcesBucket, srcKey);
            return (file.Stream, file.ContentType);
        }

        public Task CleanupEmptyFoldersAsync(string bucket, string folder)
        {
            // Does nothing and returns a completed task.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each lookup opens and disposes its own session, so the returned item is detached from
        /// it.
        /// </summary>
        private async Task<FileStorageItem> GetFile(string bucket, string key)
        {
            using (ISession session = CreateSession())
            {
                FileStorageItem file = await FileStorageItem.GetFileAsync(bucket, key, session);
                // The session is disposed without a flush, so this ContentType fill-in changes
                // only the returned object, never the stored row.
                if (file != null && string.IsNullOrEmpty(file.ContentType))
                {
                    // make sure to add mime type if no type is already set.
                    file.ContentType = MimeUtility.GetMimeMapping(key);
                }
                return file;
            }
        }

        private ISession CreateSession()
        {
            // In read-only mode every operation, writes included, uses a session from the read
            // factory.
            return (AxConfig.Current.ReadOnlyMode) ? Db.CreateReadSession() : Db.CreateSession();
        }

        /// <summary>
        /// When the file has no database row, the fallback is asked; with no fallback, a missing
        /// file throws.
        /// </summary>
        public async Task<DateTime> GetFileCreationTime( string bucket, string key)
        {
            var file = await GetFile(bucket, key);
            if (file == null)
            {
                if (UseFallbackProvider)
                {
                    return await FallbackProvider.GetFileCreationTime(bucket, key);
                }
                throw new Exception($"File {bucket}/{key} not found.");
            }
            return file.CreatedOn;
        }
    }
}
