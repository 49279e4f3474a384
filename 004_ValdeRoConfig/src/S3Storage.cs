/*
 * Stores files in Amazon S3 through one client built for a fixed region, implementing
 * IStorageProvider. Uploads and copies request AES256 server-side encryption whenever
 * AxConfig.Current.UseStorageEncryption is set. Downloads buffer the whole object into a
 * MemoryStream rewound to position zero, and the file and resource downloads reuse
 * DownloadFileToStreamAsync. ExistsAsyncCached keeps per-prefix listings in the in-memory cache so
 * repeated checks under one prefix need a single list call. Folder deletion and empty-folder
 * cleanup return a completed task without calling S3.
 */
using System.Text;
using Amazon.CloudFront;
using Amazon.CloudFront.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Caching.Memory;
using MimeMapping;
using LifecycleRule = Amazon.S3.Model.LifecycleRule;

namespace ValdeRo.Config;

public class S3Storage : IStorageProvider
{
    private readonly string _Region;
    private readonly IAmazonS3 _Client;
    /// <summary>
    /// Holds the object listings that ExistsAsyncCached stores, keyed by the first four path
    /// segments of a key.
    /// </summary>
    private readonly IMemoryCache _Cache;
    
    public S3Storage(string? region = null)
    {
        _Region = "us-east-1";
        _Cache = new MemoryCache(new MemoryCacheOptions());
        _Client = AwsHelpers.S3Client(_Region);
    }
    
    /// <summary>
    /// Lists with the file name as a prefix, so any key that starts with it counts; for example,
    /// "a/b" is reported present when only "a/bc" exists.
    /// </summary>
    public async Task<bool> ExistsAsync(string filename, string bucket)
    {
        var request = new ListObjectsRequest
        {
            BucketName = bucket,
            Prefix = filename
        };
    
        try
        {
            var response = await _Client.ListObjectsAsync(request);
            return response.S3Objects?.Count > 0;
        }
        catch (Exception exc)
        {
            if (exc is AmazonS3Exception ex)
            {
                // A NoSuchKey error means absent and gives false; any other error, including
                // non-S3 failures, is rethrown.
                if (ex.ErrorCode.Equals("NoSuchKey"))
                {
                    return false;
                }
            }
            
            throw;
        }
    }

    /// <summary>
    /// Lists each four-segment prefix once and serves later lookups under it from the cache for
    /// S3BulkExistsCacheSeconds. For "x/y/z/w/file.png" the prefix is "x/y/z/w". A name with fewer
    /// than four segments, such as "x/y/file.png", returns false without calling S3.
    /// </summary>
    public async Task<bool> ExistsAsyncCached(string filename, string bucket)
    {
        var parts = filename.Split('/');
        if (parts.Length < 4)
        {
            return false;
        }
        
        var prefix = string.Join('/', parts.Take(4));
        var cached = _Cache.TryGetValue(prefix, out List<S3Object>? objects);
        if(!cached)
        {
            var request = new ListObjectsRequest
            {
                BucketName = bucket,
                Prefix = prefix
            };

            try
            {
                var response = await _Client.ListObjectsAsync(request);
                var filesList = response.S3Objects ?? new List<S3Object>();
                // An empty listing is cached as well, so a prefix with no objects is not queried
                // again until the entry expires.
                _Cache.Set(
                    prefix, 
                    filesList, 
                    TimeSpan.FromSeconds(AxConfig.Current.S3BulkExistsCacheSeconds)
                );
                return filesList.Count > 0 && filesList.Any(s => s.Key == filename);
            }
            catch (Exception exc)
            {
                if (exc is AmazonS3Exception ex)
                {
                    if (ex.ErrorCode.Equals("NoSuchKey"))
                    {
                        return false;
                    }
                }

                throw;
            }
        }

        // Reached only on a cache hit, where the stored list is searched for an exact key match.
        return objects != null && objects.Count > 0 && objects.Any(obj => obj.Key == filename);
    }

    public async Task DeleteFileAsync(string bucket, string key)
    {
        var request = new DeleteObjectRequest
        {
            BucketName = bucket,
            Key = key
        };
        
        await _Client.DeleteObjectAsync(request);
    }

    public async Task DeleteFilesAsync(string bucket, IEnumerable<string> keys)
    {
        // Quiet mode makes S3 report only the keys that failed to delete, and that response is not
        // inspected here.
        var request = new DeleteObjectsRequest()
        {
            BucketName = bucket,
            Objects = keys.Select(x => new KeyVersion() { Key =  x}).ToList(),
            Quiet = true
        };
        await _Client.DeleteObjectsAsync(request);
    }

    public Task DeleteFolderAsync(string bucket, string key, bool recursive = true)
    {
        // Not supported by S3
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the content from the local path in filename and stores it under key. Every upload
    /// carries a ten-year Cache-Control max-age.
    /// </summary>
    public async Task UploadFileAsync(string filename, string bucket, string key, bool publicRead)
    {
        var request = new PutObjectRequest
        {
            BucketName = bucket,
            Key = key,
            FilePath = filename,
            Headers =
            {
                CacheControl = "max-age=315360000" //10 years
            }
        };
        if (AxConfig.Current.UseStorageEncryption)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
        }
        // The extension test ignores case, so "logo.SVG" also gets "image/svg+xml"; other files
        // keep the SDK's own content type choice.
        if (filename.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
        {
            //This is to fix bugs with newer .NET versions
            request.ContentType = "image/x-icon";
        } else if (filename.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // This is to fix bugs with newer .NET versions
            request.ContentType = "image/svg+xml";
        }

        // Non-public uploads send NoACL, which leaves access to the bucket's own settings.
        request.CannedACL = publicRead ? S3CannedACL.PublicRead : S3CannedACL.NoACL;
        await _Client.PutObjectAsync(request);
    }

    public async Task UploadStringToFileAsync(string data, string bucket, string key)
    {
        var request = new PutObjectRequest
        {
            BucketName = bucket,
            Key = key,
            ContentBody = data
        };
        if (AxConfig.Current.UseStorageEncryption)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
        }
        await _Client.PutObjectAsync(request);
    }

    public async Task UploadStreamToFileAsync(Stream data, string bucket, string key, bool autoCloseStream = true)
    {
        var request = new PutObjectRequest
        {
            BucketName = bucket,
            Key = key,
            InputStream = data,
            AutoCloseStream = autoCloseStream
        };
        if (AxConfig.Current.UseStorageEncryption)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
        }
        // The one-hour limit cancels slow uploads. The finally block disposes the token source
        // whether the upload finishes, fails or is cancelled.
        var cts = new CancellationTokenSource();

        try
        { 
            cts.CancelAfter(TimeSpan.FromHours(1));
            await _Client.PutObjectAsync(request, cts.Token);
        
        }
        finally
        {
            cts.Dispose();
        }
    }
    public MultipartBundleUpload GetMultipartUpload(string bucket, string key)
    {
        return new MultipartBundleUpload(_Client, bucket, key, 10000000);
    }

    /// <summary>
    /// Converts a relative lifetime into an absolute UTC time, so 3600 yields a link valid for one
    /// hour from now.
    /// </summary>
    public string GetFileUrl(string bucket, string key, int expirationSeconds, ContentDisposition disposition)
    {
        return GetFileUrl(bucket, key, DateTime.UtcNow.AddSeconds(expirationSeconds), disposition);
    }

    public string GetFileUrl(string bucket, string key, DateTime expireTime, ContentDisposition disposition, bool httpsProtocol = true)
    {
        var request = new GetPreSignedUrlRequest
        {
            BucketName = bucket,
            Key = key,
            Expires = expireTime,
            Protocol = httpsProtocol ? Protocol.HTTPS : Protocol.HTTP
        };
        // For Attachment, the signed link makes S3 answer with "Content-Disposition: attachment";
        // any other value leaves the object's stored header in place.
        if (disposition == ContentDisposition.Attachment)
        {
            request.ResponseHeaderOverrides.ContentDisposition = "attachment";
        }
        return _Client.GetPreSignedURL(request);
    }

    /// <summary>
    /// The whole object is held in memory before writing. FileMode.CreateNew throws if the target
    /// file already exists, so existing files are never overwritten.
    /// </summary>
    public async Task DownloadFileAsync(string targetFilename, string bucket, string key, bool createDirectories = false)
    {
        var (stream, contentType) = await DownloadFileToStreamAsync(bucket, key);
        Console.WriteLine("Dowloaded {0}, {1}", key, contentType);
        if (createDirectories)
        {
            var fi = new FileInfo(targetFilename);
            // A path with no resolvable directory cannot have its folder created, so it is
            // rejected up front.
            if (fi.Directory == null)
            {
                throw new Exception("Unable to get directory for file " + targetFilename);
            }
            
            if (!fi.Directory.Exists)
            {
                fi.Directory.Create();
            }
        }
        var fs = new FileStream(targetFilename, FileMode.CreateNew);
        await stream.CopyToAsync(fs);
        fs.Flush();
        fs.Close();
        stream.Close();
    }

    public async Task<string> DownloadFileToStringAsync(string bucket, string key)
    {
        var request = new GetObjectRequest()
        {
            BucketName = bucket,
            Key = key
        };

        using var response = await _Client.GetObjectAsync(request);
        // The body is decoded as UTF-8 whatever the object's declared content type.
        using var reader = new StreamReader(response.ResponseStream, Encoding.UTF8);
        string strResp = await reader.ReadToEndAsync();

        return strResp;
    }
    
    public async Task<(MemoryStream, string)> DownloadFileToStreamAsync(string bucket, string key, bool readOnly = false)
    {
        var request = new GetObjectRequest()
        {
            BucketName = bucket,
            Key = key
        };
        
        // The response is disposed when the method returns, so the body is copied into a
        // MemoryStream first. The caller owns and must dispose that returned stream.
        using var response = await _Client.GetObjectAsync(request);
        var contentType = response.Headers.ContentType;
        var ms = new MemoryStream();
        await response.ResponseStream.CopyToAsync(ms);
        ms.Seek(0, SeekOrigin.Begin);

        return (ms, contentType);
    }

    public async Task<(MemoryStream, string)> DownloadFileToStreamAsyncCancellable(string bucket, string key, 
        CancellationToken cancelToken)
    {
        var request = new GetObjectRequest()
        {
            BucketName = bucket,
            Key = key
        };
        
        // The same token cancels both the request and the body copy, so cancelling mid-download
        // stops the transfer too.
        using var response = await _Client.GetObjectAsync(request, cancelToken);
        var contentType = response.Headers.ContentType;
        var ms = new MemoryStream();
        await response.ResponseStream.CopyToAsync(ms, cancelToken);
        ms.Seek(0, SeekOrigin.Begin);

        return (ms, contentType);
    }

    
    
    public async Task<MemoryStream> DownloadFileToStreamAsync(string bucket, string key, long startPosition, long length)
    {
        var request = new GetObjectRequest()
        {
            BucketName = bucket,
            Key = key,
            ByteRange = new ByteRange(startPosition, startPosition + length - 1) //inclusive
        };
        
        using var response = await _Client.GetObjectAsync(request);
        var ms = new MemoryStream();
        await response.ResponseStream.CopyToAsync(ms);
        ms.Seek(0, SeekOrigin.Begin);

        return ms;
    }

    /// <summary>
    /// Follows pagination until S3 reports no more results, so prefixes with more than 1000 keys
    /// are returned in full.
    /// </summary>
    public async Task<IList<string>> ListAllFilesForPrefixAsync(string bucket, string prefix)
    {
        var retval = new List<string>();
        ListObjectsRequest? request = new ListObjectsRequest
        {
            BucketName = bucket,
            MaxKeys = 1000, // per request
            Prefix = prefix
        };
        do
        {
            var response = await _Client.ListObjectsAsync(request);
            if (response.S3Objects != null)
            {
                retval.AddRange(response.S3Objects.Select(entry => entry.Key));
            
            }

            // If response is truncated, set the marker to get the next set of keys.
            if (response.IsTruncated.GetValueOrDefault())
            {
                // NextMarker is returned only when a delimiter is set; without one it may be null,
                // so the last key of this page is used instead.
                request.Marker = response.NextMarker ?? response.S3Objects?.LastOrDefault()?.Key;
            }
            else
            {
                // Clearing the request is what ends the loop once the last page has been read.
                request = null;
            }
        } while (request != null);

        return retval;
    }
    
    public async Task CopyObjectAsync(string srcBucket, string srcKey, string destBucket, string destKey)
    {
        var request = new CopyObjectRequest()
        {
            SourceBucket = srcBucket,
            SourceKey = srcKey,
            DestinationBucket = destBucket,
            DestinationKey = destKey
        };
        if (AxConfig.Current.UseStorageEncryption)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AES256;
        }
        await _Client.CopyObjectAsync(request);
    }

    public async Task<string> DownloadResourceFileToStringAsync(string srcKey)
    {
        // Fails fast with a clear message rather than issuing a request with an empty bucket name.
        if (string.IsNullOrEmpty(AxConfig.Current.S3ResourcesBucket))
        {
            throw new InvalidOperationException("Resources bucket is not defined in configuration.");
        }

        return await DownloadFileToStringAsync(AxConfig.Current.S3ResourcesBucket, srcKey);
    }

    public async Task<(Stream Stream, string ContentType)> DownloadResourceFileAsync(string srcKey)
    {
        if (string.IsNullOrEmpty(AxConfig.Current.S3ResourcesBucket))
        {
            throw new InvalidOperationException("Resources bucket is not defined in configuration.");
        }

        var (memStream, contentType) = await DownloadFileToStreamAsync(AxConfig.Current.S3ResourcesBucket, srcKey);
        return (memStream, contentType);
    }

    public Task CleanupEmptyFoldersAsync(string bucket, string folder)
    {
        return Task.CompletedTask;
    }

    public async Task<DateTime> GetFileCreationTime(string bucket, string key)
    {
        // S3 keeps no creation time; an object is written whole, so its last write is taken, as
        // FileStorage does.
        var response = await _Client.GetObjectMetadataAsync(bucket, key);
        // An absent LastModified value becomes DateTime.MinValue instead of throwing.
        return response.LastModified.GetValueOrDefault().ToUniversalTime();
    }
}
