/*
 * Builds a downloadable archive of a prototype site and stores it in the S3 cache bucket. The
 * build is either skipped because the archive already exists, handed off to an external generator
 * host, or done in-process. When done in-process, files are listed under the resources, content
 * and static buckets (or read as byte ranges from a bundle), and parallel download tasks push each
 * file into a shared concurrent queue. A single consumer task drains that queue into an in-memory
 * zip or tar.gz. The instance flag _AllDownloadsCompleted tells the consumer when producers are
 * finished, and the finished stream is then uploaded under ZipOutputFile.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Concurrent;
using System.Text;

using NHibernate;
using zalledor.ViewHelpers;
using NHibernate.Criterion;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace zalledor.Utils;

public class ZipCreator
{
    /// <summary>
    /// Pairs one downloaded file's contents, positioned at its start, with the relative path it
    /// gets inside the archive.
    /// </summary>
    public class StreamAndPath
    {
        public MemoryStream Stream { get; set; }
        public string Path { get; set; }
    }

    private readonly HttpClient _HttpClient;

    private readonly string _ShortcutId;
    private readonly string _ResourceDirVersion;
    private readonly string _Prefix;

    /// <summary>
    /// Maps a parsed page name to the S3 prefix whose copy of that page belongs in the archive; it
    /// is null unless supplied to the second constructor.
    /// </summary>
    private readonly Dictionary<string, string> _PageNameToS3Prefix;

    private readonly bool _UseZipToCompress;

    /// <summary>
    /// Written once by the producer side after all downloads finish and polled by
    /// CreateAndUploadGZip to decide when to stop waiting for more queue items.
    /// </summary>
    private bool _AllDownloadsCompleted = false;

    private const int SLEEP_TIMEOUT = 100;

    /// <summary>
    /// This constructor leaves _UseZipToCompress false and _PageNameToS3Prefix null, so archives
    /// built through it are tar.gz files containing only the current prefix.
    /// </summary>
    public ZipCreator(HttpClient httpClient, string shortcutId, string resourceDirVersion, string prefix)
    {
        _HttpClient = httpClient;
        _ShortcutId = shortcutId;
        _ResourceDirVersion = resourceDirVersion;
        _Prefix = prefix;
    }

    public ZipCreator(HttpClient httpClient, ShortcutKey shortcut, bool useZipToCompress = false, Dictionary<string, string> pageNameToS3Prefix = null)
        : this(httpClient, shortcut.Shortcut, shortcut.TargetPrototype.ResourceDirVersion, shortcut.TargetPrototype.S3ResourcePrefix)
    {
        _UseZipToCompress = useZipToCompress;
        _PageNameToS3Prefix = pageNameToS3Prefix;
    }

    public string ZipForwardUrl
    {
        get
        {
            return AxConfig.Current!.GeneratorHost + $"/prototype/GenerateZipFileRequest/{_ShortcutId}";
        }
    }

    public string ZipOutputFile
    {
        get
        {
            // The extension follows the compression mode, e.g. prefix "abc" gives "abc/site.zip"
            // with zip or "abc/site.tgz" otherwise.
            return _Prefix + (_UseZipToCompress ? "/site.zip" : "/site.tgz");
        }
    }

    public string GetPublicUrl(DateTime expireTime)
    {
        // Returns a URL for the cached archive that expires at expireTime and uses an inline
        // content disposition.
        return AxStorage.GetFileUrl(AxConfig.Current.S3CacheBucket, ZipOutputFile, expireTime, ContentDisposition.Inline);
    }

    public async Task CreateZipAsync(bool allowExternalGenerator = true)
    {
        // A true result means the archive already exists or was handed to the generator host, so
        // nothing is built here.
        var zipExists = await ZipExistsOrForwardRequest(allowExternalGenerator);
        if (zipExists) return;

        var completed = new ConcurrentQueue<StreamAndPath>();
        var tasks = new List<Task>();

        // Get all the relevant resource URLs, make the download tasks
        if (!AxConfig.ON_PREM && _ResourceDirVersion != null)
        {
            var resourceUrls = await AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.S3ResourcesBucket!, _ResourceDirVersion);
            // Resource keys containing '$' are left out of the archive.
            var filteredResourceUrls = resourceUrls.Where(url => !url.Contains('$')).ToList();
            tasks.AddRange(filteredResourceUrls.Select(x => Task.Run(() => DownloadResourceFile(x, completed))));
        }

        // Get all the relevant content URLs, make the download tasks
        var contentUrls = (await AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.S3ContentBucket!, _Prefix)).ToList();
        tasks.AddRange(contentUrls.Select(x => Task.Run(() => DownloadContentFile(x, _Prefix, completed))));

        // Get all the relevant static URLs, make the download tasks
        var staticUrls = (await AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.S3StaticBucket!, _Prefix)).ToList();
        tasks.AddRange(staticUrls.Select(x => Task.Run(() => DownloadStaticFile(x, _Prefix, completed))));

        // Pages that still live under older prototype prefixes are pulled in here, but only files
        // not already present under the current prefix.
        if (_PageNameToS3Prefix != null)
        {
            var pageNameToS3PrefixDistinctVals = _PageNameToS3Prefix.Values.Distinct();

            foreach (var prefix in pageNameToS3PrefixDistinctVals)
            {
                // Files under the current prefix were already queued above, so processing it again
                // would add duplicate entries.
                if (prefix == _Prefix)
                { // skip the current prototype prefix
                    continue;
                }

                var toAddContentUrls = await GetFilesFromPastPrototypeAsync(contentUrls, prefix, true);
                var toAddStaticUrls = await GetFilesFromPastPrototypeAsync(staticUrls, prefix, false);

                tasks.AddRange(toAddContentUrls.Select(x => Task.Run(() => DownloadContentFile(x, prefix, completed))));
                tasks.AddRange(toAddStaticUrls.Select(x => Task.Run(() => DownloadStaticFile(x, prefix, completed))));
            }
        }

        // Start gzip task to reflect downloads as they complete
        var gzipTask = Task<MemoryStream>.Run(() => CreateAndUploadGZip(completed));

        // Download all source files
        var t = tasks.ToArray();
        try
        {
            await Task.WhenAll(t).ConfigureAwait(false);
        }
        finally
        {
            // Set in finally so the consumer loop can still end when a download task throws; the
            // exception then surfaces from WhenAll after the consumer has drained the queue.
            _AllDownloadsCompleted = true;
        }

        // Wait for gzip to be done
        await gzipTask;

        // Put gzip in the Hosting bucket if it is not there already
        await Utility.RetryAction(async () =>
        {
            // Existence is checked again inside each retry attempt, so an archive that is already
            // in place is not uploaded a second time.
            var exists = await AxStorage.ExistsAsync(ZipOutputFile, AxConfig.Current.S3CacheBucket);
            if (!exists)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                await AxStorage.UploadStreamToFileAsync(gzipTask.Result, AxConfig.Current.S3CacheBucket!, ZipOutputFile);
#pragma warning restore CS0618 // Type or member is obsolete
            }
        });
    }

    /// <summary>
    /// Returns true when the caller must not build locally. That is the case when the archive
    /// already exists, or when it was forwarded to the generator host, even though it may not exist
    /// yet.
    /// </summary>
    public async Task<bool> ZipExistsOrForwardRequest(bool allowExternalGenerator = true)
    {
        var exists = await AxStorage.ExistsAsync(ZipOutputFile, AxConfig.Current.S3CacheBucket);
        if (exists) return true;

        if (allowExternalGenerator && !string.IsNullOrEmpty(AxConfig.Current.GeneratorHost))
        { // avoid memory spikes on website servers
            await ForwardCreateZipRequest();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works like CreateZipAsync, but site files come from byte ranges of bundle files; each key is
    /// a path starting with "/" and maps to its bundle prefix, offset and length.
    /// </summary>
    public async Task CreateBundleGenZipAsync(Dictionary<string, (string bundlePrefix, long position, long length)> filesToOffsets, bool allowExternalGenerator = true)
    {
        var zipExists = await ZipExistsOrForwardRequest(allowExternalGenerator);
        if (zipExists) return;

        var completed = new ConcurrentQueue<StreamAndPath>();
        var tasks = new List<Task>();

        // Get all the relevant resource URLs, make the download tasks
        if (!AxConfig.ON_PREM && _ResourceDirVersion != null)
        {
            var resourceUrls = await AxStorage.ListAllFilesForPrefixAsync(AxConfig.Current.S3ResourcesBucket!, _ResourceDirVersion);
            var filteredResourceUrls = resourceUrls.Where(url => !url.Contains('$')).ToList();
            tasks.AddRange(filteredResourceUrls.Select(x => Task.Run(() => DownloadResourceFile(x, completed))));
        }

        // Get all the needed range files from S3, make the download tasks
        foreach (var uFileOffset in filesToOffsets)
        {
            var relFilename = uFileOffset.Key;
            var (bundlePrefix, position, length) = uFileOffset.Value;

            // DownloadBundleFileItem is already asynchronous, so it is started directly rather
            // than through Task.Run.
            tasks.Add(DownloadBundleFileItem(relFilename, bundlePrefix!, position, length, completed));
        }

        // Start gzip task to reflect downloads as they complete
        var gzipTask = Task<MemoryStream>.Run(() => CreateAndUploadGZip(completed));

        // Download all files
        var t = tasks.ToArray();
        try
        {
            await Task.WhenAll(t).ConfigureAwait(false);
        }
        finally
        {
            _AllDownloadsCompleted = true;
        }

        // Wait for gzip to be done
        await gzipTask;

        // Put gzip in the Hosting bucket if it is not there already
        await Utility.RetryAction(async () =>
        {
            var exists = await AxStorage.ExistsAsync(ZipOutputFile, AxConfig.Current!.S3CacheBucket);
            if (!exists)
            {
#pragma warning disable CS0618 // Type or member is obsolete
                await AxStorage.UploadStreamToFileAsync(gzipTask.Result, AxConfig.Current.S3CacheBucket!, ZipOutputFile);
#pragma warning restore CS0618 // Type or member is obsolete
            }
        });
    }

    /// <summary>
    /// Lists the other prefix's files, rewrites them to the current prefix, and keeps only those
    /// absent from targetProtoUrls. Except also removes duplicates. The survivors are mapped back
    /// and kept only if the page map assigns their page to this prefix. E.g. prefix "old", current
    /// "new": "old/home.html" becomes "new/home.html"; if that is not listed, it reverts to
    /// "old/home.html" and is kept when map["home"] == "old".
    /// </summary>
    private async Task<List<string>> GetFilesFromPastPrototypeAsync(List<string> targetProtoUrls, string prefix, bool isContentBucket)
    {
        var protoUrls = (await AxStorage.ListAllFilesForPrefixAsync(isContentBucket ? AxConfig.Current.S3ContentBucket! : AxConfig.Current.S3StaticBucket!, prefix)).ToList();
        var protoUrlsWithTargetPrefix = protoUrls.Select(x => x.Replace(prefix, _Prefix)).ToList();
        var comparisonUrlsWithTargetPrefix = protoUrlsWithTargetPrefix.Except(targetProtoUrls).Select(x => x.Replace(_Prefix, prefix)).ToList();
        var filteredUrlsOriginalPrefix = comparisonUrlsWithTargetPrefix.Where(x => _PageNameToS3Prefix.ContainsKey(ParseFileName(x, prefix)) && _PageNameToS3Prefix[ParseFileName(x, prefix)] == prefix).ToList();
        return filteredUrlsOriginalPrefix;
    }

    /// <summary>
    /// Derives the page name a file belongs to. HTML files give their name without extension, e.g.
    /// "p/Home.html.processed" gives "home". Other files give the second path segment, e.g.
    /// "p/files/page1/a.png" gives "page1". Files with fewer than two slashes after the prefix give
    /// "", e.g. "p/img/a.png".
    /// </summary>
    private string ParseFileName(string path, string prefix)
    {
        // Replace removes every occurrence of these strings, not only a leading one.
        path = path.Replace(prefix + "/", "").Replace(".processed", "");
        string extension = path.Substring(path.LastIndexOf('.') + 1);

        if (extension.ToLowerInvariant().Contains("htm"))
        {
            return path.Substring(0, path.LastIndexOf('.')).ToLowerInvariant();
        }

        if (path.IndexOf('/') < 0 || path.IndexOf('/') == path.LastIndexOf('/'))
        {
            return "";
        }

        path = path.Substring(path.IndexOf('/') + 1);
        path = path.Substring(0, path.IndexOf('/'));
        return path.ToLowerInvariant();
    }

    private async Task ForwardCreateZipRequest()
    {
        var values = new Dictionary<string, string>()
        {
            {"securityToken", AxConfig.Current!.SecurityToken },
            {"useZipToCompress", _UseZipToCompress.ToString() }
        };
        var content = new FormUrlEncodedContent(values);

        try
        {
            using var response = await _HttpClient.PostAsync(ZipForwardUrl, content);
            // Any non-success status becomes an exception, which is logged and rethrown so the
            // caller does not go on to a local build.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e)
        {
            Log.Error("Forward zip generation failure (GenerateZipFileRequest)", e);
            throw;
        }
    }

    private async Task<StreamAndPath> DownloadResourceFile(string s3Key, ConcurrentQueue<StreamAndPath> completed)
    {
        MemoryStream stream = null;
        await Utility.RetryAction(async () =>
        {
            (stream, _) =
                await AxStorage.DownloadFileToStreamAsync(AxConfig.Current!.S3ResourcesBucket!,
                                                          s3Key);
        });

        // The first key segment (the resource directory version) is replaced by "resources", e.g.
        // "v1/js/app.js" becomes "resources/js/app.js".
        var path = "resources/" + s3Key[(s3Key.IndexOf('/') + 1)..];

        var streamAndPath = new StreamAndPath()
        {
            Path = path,
            Stream = stream
        };
        // Enqueuing hands the stream to CreateAndUploadGZip, which copies it into the archive from
        // its current position.
        completed.Enqueue(streamAndPath);

        return streamAndPath;
    }

    private async Task<StreamAndPath> DownloadStaticFile(string s3Key, string prefix, ConcurrentQueue<StreamAndPath> completed)
    {
        MemoryStream stream = null;
        await Utility.RetryAction(async () =>
        {
            (stream, _) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current!.S3StaticBucket!, s3Key);
        });

        // Removes the prefix so the entry lands at the site root, e.g. "abc/img/a.png" becomes
        // "img/a.png".
        var path = s3Key.Replace(prefix + "/", "");

        var streamAndPath = new StreamAndPath()
        {
            Path = path,
            Stream = stream
        };
        completed.Enqueue(streamAndPath);

        return streamAndPath;
    }

    private async Task<StreamAndPath> DownloadContentFile(string s3Key, string prefix, ConcurrentQueue<StreamAndPath> completed)
    {
        // Download the file
        var processedString = "";
        await Utility.RetryAction(async () =>
        {
            processedString = await AxStorage.DownloadFileToStringAsync(AxConfig.Current!.S3ContentBucket!, s3Key);
        });

        // Process the file
        var s = UrlProcessor.ProcessHtml(processedString, ProcessURL);
        // The original length is only the initial capacity; the stream grows if the rewritten text
        // is longer.
        var stream = new MemoryStream(processedString.Length);
        // UTF-8 without a byte order mark, so files don't start with extra bytes; the writer is
        // flushed and the stream rewound before enqueuing.
        var writer = new StreamWriter(stream, encoding: new UTF8Encoding(false));
        writer.Write(s);
        writer.Flush();
        stream.Seek(0, SeekOrigin.Begin);

        var path = s3Key.Replace(prefix + "/", "");

        var streamAndPath = new StreamAndPath()
        {
            Path = path.Replace(".processed", ""),
            Stream = stream
        };
        completed.Enqueue(streamAndPath);

        return streamAndPath;
    }

    private async Task<StreamAndPath> DownloadBundleFileItem(string filename, string bundlePrefix, long position, long length, ConcurrentQueue<StreamAndPath> completed)
    {
        MemoryStream stream = null;
        var bundleFilePath = bundlePrefix + "/bundle.bdat";

        await Utility.RetryAction(async () =>
        {
            // Downloads only the length bytes starting at position from the bundle file.
            stream = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current!.S3ContentBucket!, bundleFilePath, position, length);
        });

        // Drops the first character, so an empty filename would throw here.
        filename = filename[1..]; // clients fill the filename with a preceding /

        StreamAndPath streamAndPath;

        if (filename.EndsWith(".processed"))
        {
            // Process the file
            string processedString = "";

            // The ranged stream is disposed after reading because only the rewritten copy goes
            // into the archive; in the other branch the raw stream is enqueued as is.
            await using (stream)
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                processedString = await reader.ReadToEndAsync();
            }

            var s = UrlProcessor.ProcessHtml(processedString, ProcessURL);
            var processedStream = new MemoryStream(processedString.Length);
            var writer = new StreamWriter(processedStream, new UTF8Encoding(false));
            writer.Write(s);
            writer.Flush();
            processedStream.Seek(0, SeekOrigin.Begin);

            streamAndPath = new StreamAndPath()
            {
                Path = filename.Replace(".processed", ""),
                Stream = processedStream
            };
        }
        else
        {
            streamAndPath = new StreamAndPath()
            {
                Path = filename,
                Stream = stream
            };
        }

        completed.Enqueue(streamAndPath);

        return streamAndPath;
    }

    private string ProcessURL(string original)
    {
        if (original.ToLower().Contains("http://") || original.ToLower().Contains("https://"))
        {
            return original;
        }
        else
        {
            return original.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Consumes the queue filled by the download tasks and writes each item as an archive entry. It
    /// does not upload anything; the returned stream is rewound to 0 and uploaded by the caller.
    /// </summary>
    public async Task<MemoryStream> CreateAndUploadGZip(ConcurrentQueue<StreamAndPath> completed)
    {
        // can get upwards of 500MB but usually under 200MB, initialize to 2 MB to save alot-o-time
        MemoryStream returnVal = new MemoryStream(2 * 1024 * 1024);

        if (_UseZipToCompress)
        {
            // IsStreamOwner is false so closing the archive writer finalizes the archive without
            // closing returnVal, which is still returned afterwards.
            var zip = new ZipOutputStream(returnVal)
            {
                IsStreamOwner = false,
            };

            // The outer condition rechecks Count after the flag is set, so items enqueued just
            // before completion are still written. Between drains it sleeps for SLEEP_TIMEOUT
            // milliseconds.
            while (!_AllDownloadsCompleted || completed.Count > 0)
            {
                while (completed.Count > 0)
                {
                    if (completed.TryDequeue(out StreamAndPath streamAndPath))
                    {
                        // Entry names are lowercased, so files whose paths differ only in case
                        // would end up as duplicate entries.
                        var newEntry = new ZipEntry(streamAndPath.Path.ToLowerInvariant())
                        {
                            IsUnicodeText = true,
                            Size = streamAndPath.Stream.Length
                        };

                        zip.PutNextEntry(newEntry);
                        streamAndPath.Stream.CopyTo(zip);
                        zip.CloseEntry();
                    }
                }

                if (!_AllDownloadsCompleted)
                {
                    await Task.Delay(SLEEP_TIMEOUT);
                }
            }

            zip.Close();
        }
        else
        {
            var outStream = new GZipOutputStream(returnVal)
            {
                IsStreamOwner = false,
            };

            // The tar stream writes through the gzip stream into returnVal, giving a .tgz.
            var tar = new TarOutputStream(outStream, Encoding.UTF8);

            while (!_AllDownloadsCompleted || completed.Count > 0)
            {
                while (completed.Count > 0)
                {
                    if (completed.TryDequeue(out StreamAndPath streamAndPath))
                    {
                        var newEntry = TarEntry.CreateTarEntry(streamAndPath.Path.ToLowerInvariant());
                        // A tar header records the entry size, so Size must be set from the stream
                        // length before the entry is written.
                        newEntry.Size = streamAndPath.Stream.Length;

                        tar.PutNextEntry(newEntry);
                        streamAndPath.Stream.CopyTo(tar);
                        tar.CloseEntry();
                    }
                }

                if (!_AllDownloadsCompleted)
                {
                    await Task.Delay(SLEEP_TIMEOUT);
                }
            }

            //no adverse affects of doing both, just making sure all traces
            //of tar are removed
            tar.Close();
            outStream.Flush();
        }

        returnVal.Seek(0, SeekOrigin.Begin);

        return returnVal;
    }
}
