/*
 * Static front for file storage. Init stores a single IStorageProvider, and every other method
 * forwards its arguments unchanged to that provider. Each one returns the provider's task or value
 * without awaiting it, so results and exceptions come straight from the provider. Before Init, any
 * call throws InvalidOperationException from the Provider getter. Init can run again to swap
 * providers, and tasks already handed out stay with the old one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRo.Config;

public static class AxStorage
{
    private static IStorageProvider Provider
    {
        // Throwing here turns a missing Init into a clear InvalidOperationException at the first
        // storage call, instead of a NullReferenceException on the forwarded call.
        get => _provider ?? throw new InvalidOperationException("Storage provider not initialized");
        set => _provider = value;
    }

    private static IStorageProvider? _provider;
    /// <summary>
    /// There is no null check, so Init(null) clears the provider and the next call throws the
    /// not-initialized error.
    /// </summary>
    public static void Init(IStorageProvider provider)
    {
        Provider = provider;
    }

    /// <summary>
    /// Takes filename before bucket, the reverse of most methods here. Both are strings, so
    /// swapping them still compiles.
    /// </summary>
    public static Task<bool> ExistsAsync(string filename, string bucket) => Provider.ExistsAsync(filename, bucket);


    public static Task<bool> ExistsAsyncCached(string filename, string bucket) => Provider.ExistsAsyncCached(filename, bucket);


    public static Task DeleteFileAsync(string bucket, string key) => Provider.DeleteFileAsync(bucket, key);

    public static Task DeleteFilesAsync(string bucket, IEnumerable<string> keys) => Provider.DeleteFilesAsync(bucket, keys);

    public static Task DeleteFolderAsync(string bucket, string key, bool recursive = true) => Provider.DeleteFolderAsync(bucket, key, recursive);

    public static Task UploadFileAsync(string filename, string bucket, string key, bool publicRead = false) => Provider.UploadFileAsync(filename, bucket, key, publicRead);

    public static Task UploadStringToFileAsync(string data, string bucket, string key) => Provider.UploadStringToFileAsync(data, bucket, key);

    public static Task UploadStreamToFileAsync(Stream data, string bucket, string key, bool autoCloseStream = true) => Provider.UploadStreamToFileAsync(data, bucket, key, autoCloseStream);

    public static MultipartBundleUpload GetMultipartUpload(string bucket, string key) => Provider.GetMultipartUpload(bucket, key);

    /// <summary>
    /// This overload takes a lifetime in seconds. The next takes an absolute DateTime plus an
    /// httpsProtocol flag that defaults to true, and only that one lets a caller choose the
    /// protocol.
    /// </summary>
    public static string GetFileUrl(string bucket, string key, int expirationSeconds, ContentDisposition disposition) 
        => Provider.GetFileUrl(bucket, key, expirationSeconds, disposition);

    public static string GetFileUrl(string bucket, string key, DateTime expireTime, ContentDisposition disposition, bool httpsProtocol = true) 
        => Provider.GetFileUrl(bucket, key, expireTime, disposition, httpsProtocol);

    public static Task DownloadFileAsync(string targetFilename, string bucket, string key, bool createDirectories = false) 
        => Provider.DownloadFileAsync(targetFilename, bucket, key, createDirectories);

    public static Task<string> DownloadFileToStringAsync(string bucket, string key) 
        => Provider.DownloadFileToStringAsync(bucket, key);

    /// <summary>
    /// readOnly defaults to false here. The tuple also carries the content type, which may be null.
    /// </summary>
    public static Task<(MemoryStream Stream, string? ContentType)> DownloadFileToStreamAsync(string bucket, string key, bool readOnly = false) 
        => Provider.DownloadFileToStreamAsync(bucket, key, readOnly);
    /// <summary>
    /// Unlike the overload above, this one takes a cancellation token but no readOnly flag.
    /// </summary>
    public static Task<(MemoryStream Stream, string? ContentType)> DownloadFileToStreamAsyncCancellable(string bucket, string key, CancellationToken cancelToken)
        => Provider.DownloadFileToStreamAsyncCancellable(bucket, key, cancelToken);
    /// <summary>
    /// Range overload that passes startPosition and length through and returns only the stream,
    /// with no content type.
    /// </summary>
    public static Task<MemoryStream> DownloadFileToStreamAsync(string bucket, string key, long startPosition, long length) 
        => Provider.DownloadFileToStreamAsync(bucket, key, startPosition, length);

    public static Task<IList<string>> ListAllFilesForPrefixAsync(string bucket, string prefix) => Provider.ListAllFilesForPrefixAsync(bucket, prefix);

    public static Task CopyObjectAsync(string srcBucket, string srcKey, string destBucket, string destKey) => Provider.CopyObjectAsync(srcBucket, srcKey, destBucket, destKey);

    public static Task CleanupEmptyFoldersAsync(string bucket, string folder) => Provider.CleanupEmptyFoldersAsync(bucket, folder);

    /// <summary>
    /// Returns a Task despite lacking the Async suffix, so callers still need to await it.
    /// </summary>
    public static Task<DateTime> GetFileCreationTime(string bucket, string key) => Provider.GetFileCreationTime(bucket, key);
}
