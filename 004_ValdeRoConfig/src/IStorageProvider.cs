/*
 * Abstracts a bucket-and-key file store with existence checks, uploads, downloads to files,
 * strings or in-memory streams, listing, copying, deletion and expiring URLs. Most members take
 * the bucket first, but both existence checks take the filename first and the bucket second.
 */
namespace ValdeRo.Config;

public interface IStorageProvider {
    Task<bool> ExistsAsync(string filename, string bucket);

    Task<bool> ExistsAsyncCached(string filename, string bucket);

    Task DeleteFileAsync(string bucket, string key);

    Task DeleteFilesAsync(string bucket, IEnumerable<string> keys);

    Task DeleteFolderAsync(string bucket, string key, bool recursive = true);

    Task UploadFileAsync(string filename, string bucket, string key, bool publicRead);

    Task UploadStringToFileAsync(string data, string bucket, string key);

    Task UploadStreamToFileAsync(Stream data, string bucket, string key, bool autoCloseStream = true);

    MultipartBundleUpload GetMultipartUpload(string bucket, string key);

    /// <summary>
    /// This overload takes a lifetime in seconds; the next takes an absolute expiry time plus a
    /// protocol flag that defaults to true.
    /// </summary>
    string GetFileUrl(string bucket, string key, int expirationSeconds, ContentDisposition disposition);

    string GetFileUrl(string bucket, string key, DateTime expireTime, ContentDisposition disposition, bool httpsProtocol = true);

    Task DownloadFileAsync(string targetFilename, string bucket, string key, bool createDirectories = false);

    Task<string> DownloadFileToStringAsync(string bucket, string key);

    /// <summary>
    /// The content type in the tuple comes back alongside the downloaded stream.
    /// </summary>
    Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsync(string bucket, string key, bool readOnly = false);

    Task<(MemoryStream Stream, string ContentType)> DownloadFileToStreamAsyncCancellable(string bucket, string key, CancellationToken cancelToken);

    /// <summary>
    /// The ranged overload returns only the stream, without the content type the other stream
    /// downloads pair with it.
    /// </summary>
    Task<MemoryStream> DownloadFileToStreamAsync(string bucket, string key, long startPosition, long length);

    Task<IList<string>> ListAllFilesForPrefixAsync(string bucket, string prefix);

    Task CopyObjectAsync(string srcBucket, string srcKey, string destBucket, string destKey);

    /// <summary>
    /// Resource downloads take a key only, with no bucket argument.
    /// </summary>
    Task<string> DownloadResourceFileToStringAsync(string srcKey);

    Task<(Stream Stream, string ContentType)> DownloadResourceFileAsync(string srcKey);

    Task CleanupEmptyFoldersAsync(string bucket, string folder);

    Task<DateTime> GetFileCreationTime(string bucket, string key);
}
