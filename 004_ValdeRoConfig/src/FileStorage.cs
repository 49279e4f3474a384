/*
 * Stores files on the local disk under the configured root storage path: a bucket is a
 * subdirectory of that root and a key is a relative path inside the bucket. Most methods first
 * turn bucket and key into an absolute path through GetValidatedPath. It throws
 * InvalidOperationException when ".." segments climb above the root or when the normalized path
 * falls outside the root. Several read paths go through ResolveExistingFilePath, which in on-prem
 * mode can fall back to a case-insensitive or NFC-normalized file name match. Writes create
 * missing parent directories and then stream bytes through async FileStreams with a 4096-byte
 * buffer. Deleting a file that does not exist does nothing.
 */
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using MimeMapping;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRo.Config
{
    public class FileStorage : IStorageProvider
    {
        /// <summary>
        /// Buffer size for every FileStream opened here, and the chunk size for ranged reads.
        /// </summary>
        private const int _bufferLength = 4096;
        
        /// <summary>
        /// PhysicalFileProvider rooted at RootPath; only EnsureCreateDirectory uses it.
        /// </summary>
        private readonly IFileProvider _fileProvider;
        /// <summary>
        /// Both separators are listed, so '/' and '\' are treated alike when tokenizing paths and
        /// when trimming the root.
        /// </summary>
        private static readonly char[] _pathSeparators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

        public string RootPath { get; private set; }

        /// <summary>
        /// The root is read from AxConfig once, here; a later change to the configuration is not
        /// seen by an existing instance.
        /// </summary>
        public FileStorage()
        {
            if( AxConfig.Current.RootStoragePath == null )
            {
                throw new InvalidOperationException("RootStoragePath is not configured. Can't initialize FileStorage.");
            }

            RootPath = AxConfig.Current.RootStoragePath;
            _fileProvider = new PhysicalFileProvider(RootPath);
        }

        /// <summary>
        /// Walks the segments and keeps a running depth: ".." lowers it, "." and empty segments are
        /// skipped, anything else raises it. It returns true as soon as the depth reaches -1. For
        /// example, "a/../../b" gives 1, 0, -1, so it returns true, while "a/b/../c" gives 1, 2, 1,
        /// 2, so it returns false. An absolute path such as "/etc/x" passes this check, which is
        /// why GetFullPath also tests the resolved path.
        /// </summary>
        internal static bool PathNavigatesAboveRoot(string path)
        {
            var tokenizer = new StringTokenizer(path, _pathSeparators);
            int depth = 0;

            foreach( StringSegment segment in tokenizer )
            {
                if( segment.Equals("..") )
                {
                    depth--;
                    if( depth == -1 )
                    {
                        return true;
                    }
                }
                else if( !segment.Equals(".") && !segment.Equals("") )
                {
                    depth++;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null instead of throwing for any rejected path. The textual ".." test runs
        /// first. Path.Combine and Path.GetFullPath then normalize the path. Any exception they
        /// raise, such as one for invalid characters, becomes null. Finally the prefix test catches
        /// rooted input: Path.Combine drops RootPath when the second argument is rooted, so
        /// "/etc/x" resolves to "/etc/x" and fails IsUnderneathRoot.
        /// </summary>
        private string? GetFullPath(string path)
        {
            if( path == null )
            {
                return null;
            }

            if( PathNavigatesAboveRoot(path) )
            {
                return null;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(RootPath, path));
            }
            catch
            {
                return null;
            }

            if( !IsUnderneathRoot(fullPath) )
            {
                return null;
            }

            return fullPath;
        }

        /// <summary>
        /// This is a prefix test that requires a separator after the root, so a sibling such as
        /// RootPath + "x" does not pass.
        /// </summary>
        private bool IsUnderneathRoot(string fullPath)
        {
            // Trailing separators are trimmed so that a root configured as "/srv/store/" and one
            // configured as "/srv/store" compare the same way. The comparison ignores case on
            // every platform.
            var root = RootPath.TrimEnd(_pathSeparators);
            return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty filename makes Path.Combine return the bucket itself, so the default argument
        /// validates the bucket directory. Listing and cleanup rely on that.
        /// </summary>
        private string GetValidatedPath(string bucket, string filename = "")
        {
            var combinedPath = Path.Combine(bucket, filename);
            var fullPath = GetFullPath(combinedPath);
            if( fullPath == null )
            {
                throw new InvalidOperationException($"Invalid path for directory {bucket} and filename {filename}. This may be caused by invalid characters in bucket or filename, or by path navigating outside of root folder.");
            }

            return fullPath;
        }

        /// <summary>
        /// Returns the validated path when the file exists there. Otherwise, only in on-prem mode,
        /// it scans the parent directory for a name that matches ignoring case or matches after NFC
        /// normalization, and the first match in Directory.GetFiles order wins. In every other case
        /// the unresolved path is returned, so callers see false from an existence check or a
        /// file-not-found error when opening.
        /// </summary>
        private string ResolveExistingFilePath(string bucket, string key)
        {
            var fullPath = GetValidatedPath(bucket, key);
            if( FileExists(fullPath) )
            {
                return fullPath;
            }

            // On macOS, zip extracted via ICSharpCode can store Unicode NFD
            // paths while incoming requests are usually NFC normalized.
            if( !AxConfig.ON_PREM )
            {
                return fullPath;
            }

            var parentPath = Path.GetDirectoryName(fullPath);
            var fileName = Path.GetFileName(fullPath);
            if( parentPath == null || !Directory.Exists(parentPath) )
            {
                return fullPath;
            }

            // For example, "é" stored as e followed by a combining accent and "é" sent precomposed
            // both become the single precomposed character under FormC, so the names compare
            // equal.
            var normalizedNfc = fileName.Normalize(NormalizationForm.FormC);
            foreach( var existingPath in Directory.GetFiles(parentPath) )
            {
                var existingName = Path.GetFileName(existingPath);
                if( string.Equals(existingName, fileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(existingName.Normalize(NormalizationForm.FormC), normalizedNfc, StringComparison.Ordinal) )
                {
                    return existingPath;
                }
            }

            return fullPath;
        }

        /// <summary>
        /// The resources bucket comes from configuration; null or empty makes it throw, and the key
        /// is validated like any other.
        /// </summary>
        private string GetResourcePath(string key)
        {
            if( string.IsNullOrEmpty(AxConfig.Current.S3ResourcesBucket) )
            {
                throw new InvalidOperationException("S3ResourcesBucket is not configured. Can't get resource file.");
            }
            return GetValidatedPath(AxConfig.Current.S3ResourcesBucket, key);
        }

        /// <summary>
        /// Runs the full root validation again, so it also works on paths that are already
        /// absolute. Path.Combine keeps an absolute second argument unchanged, and a path outside
        /// the root yields false instead of touching the disk.
        /// </summary>
        private bool FileExists([NotNullWhen(true)] string? path)
        {
            var fullPath = GetFullPath(path!);
            return fullPath != null && File.Exists(fullPath);
        }

        /// <summary>
        /// No root check is done here; the callers pass paths that GetValidatedPath has already
        /// produced.
        /// </summary>
        private bool DirectoryExists([NotNullWhen(true)] string? path)
        {
            if( path == null )
            {
                return false;
            }
            return Directory.Exists(path);
        }


        /// <summary>
        /// Makes sure the parent directory of a file path exists. A null path is ignored; a download
        /// target may lie outside the storage root, so the path is not held to it here.
        /// </summary>
        private void EnsureCreateDirectory(string? path)
        {
            var fullPath = path == null ? null : Path.GetFullPath(path);
            if( fullPath != null )
            {
                // If the path itself is an existing directory, there is nothing to create.
                var directoryContents = _fileProvider.GetDirectoryContents(fullPath);
                if( directoryContents.Exists )
                {
                    return;
                }

                // FileInfo.Directory is the parent of the path; it is null only for a filesystem
                // root, which is treated as an error.
                var fileInfo = new FileInfo(fullPath);
                var directoryInfo = fileInfo.Directory;
                if( directoryInfo == null )
                {
                    throw new InvalidOperationException($"Can't get directory info for path {path}");
                }
                else if( directoryInfo.Exists )
                {
                    return;
                }

                // DirectoryInfo.Create also creates every missing ancestor, so deep keys work on
                // first write.
                directoryInfo.Create();
            }
        }

        /// <summary>
        /// Note the argument order, filename before bucket, unlike most other methods here. The
        /// work runs synchronously and is wrapped in a completed task.
        /// </summary>
        public Task<bool> ExistsAsync(string filename, string bucket)
        {
            return Task.FromResult(FileExists(ResolveExistingFilePath(bucket, filename)));
        }

        /// <summary>
        /// No cache is kept for local files, so this gives the same answer as ExistsAsync.
        /// </summary>
        public Task<bool> ExistsAsyncCached(string filename, string bucket)
        {
            return ExistsAsync(filename, bucket);
        }

        /// <summary>
        /// Uses the exact validated path with no name fallback; a directory at that key is left
        /// alone.
        /// </summary>
        public Task DeleteFileAsync(string bucket, string key)
        {
            var filePath = GetValidatedPath(bucket, key);

            if( FileExists(filePath) )
            {
                File.Delete(filePath);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Each key may name a file or a folder, and folders are removed with all their contents.
        /// An invalid key throws partway through the loop, and deletions made for earlier keys
        /// remain.
        /// </summary>
        public Task DeleteFilesAsync(string bucket, IEnumerable<string> keys)
        {
            foreach( var key in keys )
            {
                string itemPath = GetValidatedPath(bucket, key);
                if( FileExists(itemPath) )
                {
                    File.Delete(itemPath);
                }
                else if( DirectoryExists(itemPath) )
                {
                    Directory.Delete(itemPath, true);
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// A missing folder is a no-op. With recursive set to false, Directory.Delete throws for a
        /// folder that is not empty.
        /// </summary>
        public Task DeleteFolderAsync(string bucket, string key, bool recursive = true)
        {
            var folderPath = GetValidatedPath(bucket, key);

            if( DirectoryExists(folderPath) )
            {
                Directory.Delete(folderPath, recursive);
            }

            return Task.CompletedTask;
        }


        /// <summary>
        /// Here filename is a local source path and is not held to the storage root; only the
        /// destination key is. publicRead has no effect on local files.
        /// </summary>
        public Task UploadFileAsync(string filename, string bucket, string key, bool publicRead)
        {
            var destinationPath = GetValidatedPath(bucket, key);

            return CopyFileAsync(filename, destinationPath);
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so an upload replaces the previous content.
        /// </summary>
        public async Task UploadStringToFileAsync(string data, string bucket, string key)
        {
            var filePath = GetValidatedPath(bucket, key);
            EnsureCreateDirectory(filePath);

            using( var destinationStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, _bufferLength, true) )
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                await destinationStream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Seekable input is rewound, so the whole stream is stored whatever its current position.
        /// Non-seekable input is copied from wherever it stands.
        /// </summary>
        public async Task UploadStreamToFileAsync(Stream data, string bucket, string key, bool autoCloseStream = true)
        {
            var filePath = GetValidatedPath(bucket, key);
            EnsureCreateDirectory(filePath);

            using( var destinationStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, _bufferLength, true) )
            {
                if( data.CanSeek )
                {
                    data.Seek(0, SeekOrigin.Begin);
                }
                await data.CopyToAsync(destinationStream);
            }

            // The input stream is disposed only when the copy finishes; if writing throws, the
            // method exits before this point and the stream stays open.
            if( autoCloseStream )
            {
                data.Dispose();
            }
        }

        /// <summary>
        /// Because no S3 client is passed, the upload never starts a multipart upload. On Complete
        /// it writes the buffered data through AxStorage.UploadStreamToFileAsync.
        /// </summary>
        public MultipartBundleUpload GetMultipartUpload(string bucket, string key)
        {
            return new MultipartBundleUpload(null, bucket, key);
        }

        public string GetFileUrl(string bucket, string key, int expirationSeconds, ContentDisposition disposition)
        {
            throw new NotSupportedException(); // definitely not needed for local storage.
        }

        public string GetFileUrl(string bucket, string key, DateTime expireTime, ContentDisposition disposition, bool httpsProtocol = true)
        {
            throw new NotSupportedException(); // definitely not needed for local storage.
        }

        /// <summary>
        /// The target path is not validated against the root. createDirectories defaults to false
        /// here, so a missing target directory makes the FileStream open fail.
        /// </summary>
        public Task DownloadFileAsync(string targetFilename, string bucket, string key, bool createDirectories = false)
        {
            var sourcePath = GetValidatedPath(bucket, key);

            return CopyFileAsync(sourcePath, targetFilename, createDirectories);
        }


        public Task<string> DownloadFileToStringAsync(string bucket, string key)
        {
            string filePath = ResolveExistingFilePath(bucket, key);
            return GetFileStringAsync(filePath);
        }

        /// <summary>
        /// readOnly is not used. The whole file is buffered in memory, and the content type is
        /// derived from the file extension.
        /// </summary>
        public Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsync(string bucket, string key, bool readOnly = false)
        {
            string filePath = ResolveExistingFilePath(bucket, key);
            return GetFileStreamAsync(filePath);
        }

        /// <summary>
        /// Copies at most length bytes starting at startPosition, in chunks of up to 4096 bytes,
        /// and stops early at end of file. For example, a length of 10000 reads 4096, 4096 and then
        /// 1808 bytes. Seeking past the end gives an empty stream. The returned stream is rewound
        /// to position 0.
        /// </summary>
        public async Task<MemoryStream> DownloadFileToStreamAsync(string bucket, string key, long startPosition, long length)
        {
            var returnStream = new MemoryStream();
            var sourcePath = ResolveExistingFilePath(bucket, key);
            using( var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, _bufferLength, true) )
            {
                sourceStream.Seek(startPosition, SeekOrigin.Begin);
                int remaining = (int)length;

                while( remaining > 0 )
                {
                    var buffer = new byte[Math.Min(_bufferLength, remaining)];
                    var readBytes = await sourceStream.ReadAsync(buffer, 0, buffer.Length);
                    if( readBytes <= 0 )
                    {
                        break;
                    }

                    await returnStream.WriteAsync(buffer, 0, readBytes);
                    remaining -= readBytes;
                }
            }

            returnStream.Seek(0, SeekOrigin.Begin);
            return returnStream;
        }

        /// <summary>
        /// Unlike the other stream download, this one uses the exact validated path, without the
        /// on-prem name fallback. The token only affects the copy into memory.
        /// </summary>
        public Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsyncCancellable(string bucket, string key, CancellationToken cancelToken)
        {
            var filePath = GetValidatedPath(bucket, key);
            return GetFileStreamAsync(filePath, cancelToken);
        }

        /// <summary>
        /// Strips the base path and one separator. For example, file "/r/b/p/x.txt" with path
        /// "/r/b" gives "p/x.txt".
        /// </summary>
        private string GetKey(string file, string path)
        {
            return file.Substring(path.Length + 1);
        }
        /// <summary>
        /// Keys are made relative to the bucket, not to the prefix, so they keep the prefix: bucket
        /// "b" with prefix "p" lists root/b/p/q/x.txt as "p/q/x.txt". Backslashes become '/', and
        /// the order is Directory.GetFiles order reversed. A missing prefix folder gives an empty
        /// list.
        /// </summary>
        public async Task<IList<string>> ListAllFilesForPrefixAsync(string bucket, string prefix)
        {
            var bucketPath = GetValidatedPath(bucket);
            var folderPath = GetValidatedPath(bucket, prefix);
            
            if( !Directory.Exists(folderPath) )
            {
                return await Task.FromResult(new List<string>());
            }

            return await Task.FromResult(Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories).Select(x => GetKey(x, bucketPath).Replace('\\', '/')).Reverse().ToList());
        }

        /// <summary>
        /// Both ends must lie under the root. The destination directory is created before the
        /// source is opened, so a missing source still leaves any new directories behind.
        /// </summary>
        public Task CopyObjectAsync(string srcBucket, string srcKey, string destBucket, string destKey)
        {
            var destinationPath = GetValidatedPath(destBucket, destKey);
            var sourcePath = GetValidatedPath(srcBucket, srcKey);

            return CopyFileAsync(sourcePath, destinationPath);
        }

        public Task<string> DownloadResourceFileToStringAsync(string srcKey)
        {
            string filePath = GetResourcePath(srcKey);
            return GetFileStringAsync(filePath);
        }

        /// <summary>
        /// The content type is always "text/plain", whatever the file extension.
        /// </summary>
        public async Task<(Stream Stream, string ContentType)> DownloadResourceFileAsync(string srcKey)
        {
            string filePath = GetResourcePath(srcKey);
            var result = await GetFileStreamAsync(filePath);
            return (result.Stream, "text/plain");
        }

        /// <summary>
        /// Climbs from the folder toward the bucket and stops before the bucket directory itself.
        /// At the first folder that exists it prunes empty subfolders. Then it deletes each folder
        /// on the way that has no entries left. Example with folder "a/b/c": c has only empty
        /// subfolders, b holds only c, and a holds a file. The empty subfolders and c are removed,
        /// then b, and a stays. An empty folder argument resolves to the bucket, so the loop does
        /// not run.
        /// </summary>
        public Task CleanupEmptyFoldersAsync(string bucket, string folder)
        {
            var bucketPath = GetValidatedPath(bucket);
            var currentFolder = new DirectoryInfo(GetValidatedPath(bucket, folder));
            var first = true;

            while( currentFolder != null && (Path.GetFullPath(currentFolder.FullName) != Path.GetFullPath(bucketPath)) )
            {
                var parentFolder = currentFolder.Parent;
                if( currentFolder.Exists & first )
                {
                    RemoveEmptySubfolders(currentFolder);
                    first = false;
                }
                if( currentFolder.Exists && !currentFolder.GetFileSystemInfos().Any() )
                {
                    currentFolder.Delete();
                }

                currentFolder = parentFolder;
            }

            return Task.CompletedTask;
        }


        /// <summary>
        /// Works depth first. A directory counts as empty when it has no files and every
        /// subdirectory was itself empty and got deleted. Empty children are deleted, but the
        /// directory passed in is never deleted here; its caller decides.
        /// </summary>
        private bool RemoveEmptySubfolders(DirectoryInfo dir)
        {
            bool isEmpty = dir.GetFiles().Length == 0;

            foreach( var subDir in dir.GetDirectories() )
            {
                if( RemoveEmptySubfolders(subDir) )
                {
                    subDir.Delete();
                }
                else
                {
                    isEmpty = false;
                }
            }
            return isEmpty;
        }



        /// <summary>
        /// Reports the file's last write time in UTC.
        /// </summary>
        public Task<DateTime> GetFileCreationTime(string bucket, string key)
        {
            var fileInfo = new FileInfo(GetValidatedPath(bucket, key));
            return Task.FromResult(fileInfo.LastWriteTimeUtc);
        }

        /// <summary>
        /// Directories are prepared first, then the source is opened for shared reading.
        /// FileMode.Create overwrites any existing target.
        /// </summary>
        private async Task CopyFileAsync(string sourceFullPath, string targetFullPath, bool createDirectories = true)
        {
            if( createDirectories )
            {
                EnsureCreateDirectory(targetFullPath);
            }

            using( var sourceStream = new FileStream(sourceFullPath, FileMode.Open, FileAccess.Read, FileShare.Read, _bufferLength, true) )
            using( var destinationStream = new FileStream(targetFullPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, _bufferLength, true) )
            {
                await sourceStream.CopyToAsync(destinationStream);
            }
        }

        /// <summary>
        /// Buffers the entire file into a rewound MemoryStream that the caller then owns. The MIME
        /// type comes from the path's extension. Cancelling the token during the copy throws.
        /// </summary>
        private async Task<(MemoryStream Stream, string ContentType)> GetFileStreamAsync(string fullPath, CancellationToken cancelToken = default(CancellationToken))
        {
            using( var sourceStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, _bufferLength, true) )
            {
                var returnVal = new MemoryStream();
                await sourceStream.CopyToAsync(returnVal, _bufferLength, cancelToken);
                returnVal.Seek(0, SeekOrigin.Begin);
                var mimeType = MimeUtility.GetMimeMapping(fullPath);

                return (returnVal, mimeType);
            }
        }

        /// <summary>
        /// Decodes as UTF-8 only the byte count that the single read returned.
        /// </summary>
        private async Task<string> GetFileStringAsync(string fullPath)
        {
            using( var sourceStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, _bufferLength, true) )
            {
                var buffer = new byte[sourceStream.Length];
                var length = await sourceStream.ReadAsync(buffer, 0, buffer.Length);

                return Encoding.UTF8.GetString(buffer, 0, length);
            }
        }
    }
}
