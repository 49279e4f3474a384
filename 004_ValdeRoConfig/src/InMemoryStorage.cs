/*
 * Keeps uploaded content in a per-instance ConcurrentDictionary of MemoryStreams, keyed by
 * Path.Combine(bucket, key). Uploads replace the entry for their key, and reads copy bytes out of
 * it. Keys get no validation and are not normalized. Folder operations, copying, ranged or
 * cancellable reads, listing, resource streams, creation times and multipart uploads all throw
 * NotSupportedException.
 */
using MimeMapping;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRo.Config
{
    public class InMemoryStorage : IStorageProvider
    {
        /// <summary>
        /// Keys are compared with the default ordinal string comparison, so they are case-sensitive
        /// and separator-sensitive.
        /// </summary>
        private ConcurrentDictionary<string, MemoryStream> _storage = new ConcurrentDictionary<string, MemoryStream>();

        private string GetResourcePath(string key)
        {
            if( string.IsNullOrEmpty(AxConfig.Current.S3ResourcesBucket) )
            {
                throw new InvalidOperationException("Resources bucket is not defined in configuration.");
            }
            return GetPath(AxConfig.Current.S3ResourcesBucket, key);
        }

        /// <summary>
        /// A key that is itself rooted makes Path.Combine ignore the bucket.
        /// </summary>
        private string GetPath(string bucket, string filename = "")
        {
            return Path.Combine(bucket, filename);
        }

        public Task CleanupEmptyFoldersAsync(string bucket, string folder)
        {
            throw new NotSupportedException();
        }

        public Task CopyObjectAsync(string srcBucket, string srcKey, string destBucket, string destKey)
        {
            throw new NotSupportedException();
        }

        public Task DeleteFileAsync(string bucket, string key)
        {
            var path = GetPath(bucket, key);
            // Removing a missing key is a no-op.
            _storage.TryRemove(path, out var _);
            return Task.CompletedTask;
        }

        public Task DeleteFilesAsync(string bucket, IEnumerable<string> keys)
        {
            foreach( var fileKey in keys )
            {
                // DeleteFileAsync does its work synchronously, so each removal has finished before
                // the next iteration even without an await.
                DeleteFileAsync(bucket, fileKey);
            }

            return Task.CompletedTask;
        }

        public Task DeleteFolderAsync(string bucket, string key, bool recursive = true)
        {
            throw new NotSupportedException();
        }

        public Task DownloadFileAsync(string targetFilename, string bucket, string key, bool createDirectories = false)
        {
            throw new NotSupportedException();
        }

        public Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsync(string bucket, string key, bool readOnly = false)
        {
            var path = GetPath(bucket, key);
            // The indexer throws KeyNotFoundException for a missing key; the string download
            // throws InvalidOperationException instead.
            var inmemoryFile = _storage[path];
            // The stored stream's position is saved and restored, so copying does not move it for
            // later readers.
            var positionBackup = inmemoryFile.Position;
            var clonedStream = new MemoryStream();
            inmemoryFile.Seek(0, SeekOrigin.Begin);
            inmemoryFile.CopyTo(clonedStream);
            inmemoryFile.Position = positionBackup;
            clonedStream.Seek(0, SeekOrigin.Begin);
            // The MIME type is derived from the key's extension.
            var mimeType = MimeUtility.GetMimeMapping(key);

            return Task.FromResult((clonedStream, mimeType));
        }

        public Task<MemoryStream> DownloadFileToStreamAsync(string bucket, string key, long startPosition, long length)
        {
            throw new NotSupportedException();
        }

        public Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsyncCancellable(string bucket, string key, CancellationToken cancelToken)
        {
            throw new NotSupportedException();
        }

        public Task<string> DownloadFileToStringAsync(string bucket, string key)
        {
            var path = GetPath(bucket, key);
            if( _storage.TryGetValue(path, out var stream) )
            {
                // ToArray returns the whole buffer regardless of the stream's position, which is
                // left at the end after uploads.
                return Task.FromResult(Encoding.UTF8.GetString(stream.ToArray()));
            }

            throw new InvalidOperationException($"File with key {key} was not found in bucket {bucket}");
        }

        public Task<(Stream Stream, string ContentType)> DownloadResourceFileAsync(string srcKey)
        {
            throw new NotSupportedException();
        }

        public Task<string> DownloadResourceFileToStringAsync(string srcKey)
        {
            // Resources are looked up in the configured resources bucket, so they must first be
            // stored there through one of the upload methods.
            string resourcePath = GetResourcePath(srcKey);

            if( _storage.TryGetValue(resourcePath, out var stream) )
            {
                return Task.FromResult(Encoding.UTF8.GetString(stream.ToArray()));
            }

            throw new InvalidOperationException($"File with key {srcKey} was not found in resources bucket");
        }

        public Task<bool> ExistsAsync(string filename, string bucket)
        {
            return Task.FromResult(_storage.ContainsKey(GetPath(bucket, filename)));
        }

        public Task<bool> ExistsAsyncCached(string filename, string bucket)
        {
            return ExistsAsync(filename, bucket);
        }

        public Task<DateTime> GetFileCreationTime(string bucket, string key)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Expiry and disposition are ignored; the string only echoes bucket and key.
        /// </summary>
        public string GetFileUrl(string bucket, string key, int expirationSeconds, ContentDisposition disposition)
        {
            return $"file://in-memory/{bucket}/{key}";
        }

        public string GetFileUrl(string bucket, string key, DateTime expireTime, ContentDisposition disposition, bool httpsProtocol = true)
        {
            return $"file://in-memory/{bucket}/{key}";
        }

        public Task<IList<string>> ListAllFilesForPrefixAsync(string bucket, string prefix)
        {
            throw new NotSupportedException();
        }

        public async Task UploadFileAsync(string filename, string bucket, string key, bool publicRead)
        {
            var path = GetPath(bucket, key);
            var ms = new MemoryStream();
            using( var fileStream = File.OpenRead(filename) )
            {
                // After the copy the stored stream's position is at the end. Readers here either
                // rewind it or use ToArray, so that does not matter.
                await fileStream.CopyToAsync(ms);
            }

            // The indexer replaces any value already stored, so uploading to an existing key
            // overwrites it.
            _storage[path] = ms;
        }

        /// <summary>
        /// Unlike the disk store, this does not rewind the input, and it never disposes it;
        /// autoCloseStream has no effect.
        /// </summary>
        public async Task UploadStreamToFileAsync(Stream data, string bucket, string key, bool autoCloseStream = true)
        {
            var path = GetPath(bucket, key);
            var ms = new MemoryStream();
            await data.CopyToAsync(ms);
            _storage[path] = ms;
        }

        public Task UploadStringToFileAsync(string data, string bucket, string key)
        {
            var path = GetPath(bucket, key);
            _storage[path] = ToStream(data);
            return Task.CompletedTask;
        }

        public MultipartBundleUpload GetMultipartUpload(string bucket, string key)
        {
            throw new NotSupportedException();
        }


        private static MemoryStream ToStream(string value) => ToStream(value, Encoding.UTF8);
        /// <summary>
        /// A null string is stored as an empty stream.
        /// </summary>
        private static MemoryStream ToStream(string value, Encoding encoding) =>
            new MemoryStream(encoding.GetBytes(value ?? string.Empty));
    }
}
