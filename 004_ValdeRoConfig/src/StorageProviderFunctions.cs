/*
 * Extension overload that downloads with readOnly false and returns just the MemoryStream,
 * discarding the content type from the provider's tuple.
 */
using System.IO;
using System.Threading.Tasks;

namespace ValdeRo.Config;

public static class StorageProviderFunctions
{
    /// <summary>
    /// Download File to a MemoryStream
    /// </summary>
    public static async Task<MemoryStream> DownloadFileToStreamAsync(this IStorageProvider provider, string bucket, string key)
    {
        var (stream, _) = await provider.DownloadFileToStreamAsync(bucket, key, false);
        return stream;
    }
}
