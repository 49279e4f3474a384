/*
 * Combines many in-memory files into one stored object, and AddFile returns each file's start
 * offset within that object. Added bytes fill buffers of _PartSize bytes. When an S3 client is
 * present, each full buffer is sent as a numbered part from a background retry task, and the
 * multipart upload is started lazily before the first part. Complete sends any partial last
 * buffer, waits for all parts and finishes the upload. If no part was ever sent, it writes the
 * single buffer through AxStorage.UploadStreamToFileAsync instead. Its fields are not
 * synchronized, so AddFile calls go one at a time, followed by Complete and then Dispose.
 */
using Amazon.S3;
using Amazon.S3.Model;
using ValdeRo.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ValdeRo.Config
{
    public class MultipartBundleUpload : IDisposable
    {
        /// <summary>
        /// Caps how many part tasks are tracked at once; when the cap is reached, UploadPart blocks
        /// on Task.WaitAny.
        /// </summary>
        private const int MAX_PARALLEL_UPLOADS = 100;
        private readonly IAmazonS3? _Client;
        private readonly string _Bucket;
        private readonly string _Key;
        private string? _UploadId;
        /// <summary>
        /// Default only; the constructor always overwrites it.
        /// </summary>
        private readonly int _PartSize = 10000000;  //10MB (AWS minimum is 5MB)
        /// <summary>
        /// A concurrent bag, because responses are added from upload tasks that may run on
        /// different threads; their order is not that of the part numbers.
        /// </summary>
        private readonly ConcurrentBag<UploadPartResponse> _UploadResponses = new ConcurrentBag<UploadPartResponse>();
        /// <summary>
        /// Shared by every part upload and its retries; HandleError cancels it after aborting.
        /// </summary>
        private readonly CancellationTokenSource _TokenSource = new CancellationTokenSource();
        private readonly List<Task> _RunningTasks = new List<Task>();

        /// <summary>
        /// S3 part numbers start at 1.
        /// </summary>
        private int _CurrentPart = 1;
        private MemoryStream? _CurrentStream;
        /// <summary>
        /// Running total of bytes added across files, which is also the offset the next file will
        /// get.
        /// </summary>
        private long _CurrentPosition = 0;
        private readonly object _AbortLock = new object();
        /// <summary>
        /// Guarded by _AbortLock, so the abort runs at most once.
        /// </summary>
        private bool _Aborted = false;

        public MultipartBundleUpload(IAmazonS3? s3Client, string bucket, string key, int partSize = 10000000)
        {
            _Client = s3Client;
            _Bucket = bucket;
            _Key = key;
            _PartSize = partSize;
        }

        /// <summary>
        /// Tags the upload and keeps its UploadId; UploadPart calls this only when no upload has
        /// been started yet.
        /// </summary>
        private async Task Start()
        {
            if( _Client == null )
            {
                return;
            }

            InitiateMultipartUploadRequest uploadRequest = new InitiateMultipartUploadRequest()
            {
                BucketName = _Bucket,
                Key = _Key,
                TagSet = new List<Tag>(){
                    new Tag(){
                        Key = "UploadType",
                        Value = "Multipart"
                    }
                }
            };
            var response = await _Client.InitiateMultipartUploadAsync(uploadRequest);
            _UploadId = response.UploadId;
        }

        /// <summary>
        /// Adds stream of data to the upload and returns the start position in individual file
        /// </summary>
        /// <param name="fileStream"></param>
        /// <returns></returns>
        public async Task<long> AddFile(MemoryStream fileStream)
        {
            // The offset is read before the total advances. For example, files of 3 and 5 bytes
            // get offsets 0 and 3.
            long returnValue = _CurrentPosition;

            // This expects fileStream to start at position 0: the offset advances by its full
            // Length, while copying begins at its current Position.
            _CurrentPosition += fileStream.Length;

            while( fileStream.Position < fileStream.Length )
            {
                if( _CurrentStream == null )
                {
                    _CurrentStream = new MemoryStream();
                }

                // Example with a part size of 10,000,000: if the buffer already holds 9,000,000
                // bytes and a 3,000,000-byte file arrives, the first chunk is min(1,000,000,
                // 3,000,000) = 1,000,000, which fills the part. The next loop starts a new buffer
                // and takes the remaining 2,000,000 bytes. With a part size of 0 or less, the rest
                // of the file goes in one chunk.
                long subLength = Math.Min((_PartSize > 0) ? _PartSize - _CurrentStream.Position : fileStream.Length, fileStream.Length - fileStream.Position);
                CopyBytes(fileStream, _CurrentStream, (int)subLength);

                if( _Client != null && _CurrentStream.Length >= _PartSize )
                {
                    // The upload task now owns the buffer and disposes it after success, so a
                    // fresh buffer is started.
                    await UploadPart(_CurrentStream);
                    _CurrentStream = null;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// ReadExactly throws EndOfStreamException if the input holds fewer than count bytes.
        /// </summary>
        private static void CopyBytes(Stream input, Stream output, int count)
        {
            byte[] bytes = new byte[count];
            input.ReadExactly(bytes, 0, count);
            output.Write(bytes, 0, bytes.Length);
        }


        /// <summary>
        /// The part number is taken and incremented when the request is built, so numbers follow
        /// the order of calls. The upload itself is started but not awaited. It runs inside the
        /// retry helper together with a handler that takes the exception, aborts through
        /// HandleError and returns false, and it uses the shared token.
        /// </summary>
        private async Task UploadPart(MemoryStream partStream)
        {
            if( _Client == null )
            {
                return;
            }

            if( _UploadId == null )
            {
                await Start();
            }

            try
            {
                partStream.Seek(0, SeekOrigin.Begin);
                UploadPartRequest uploadRequest = new UploadPartRequest()
                {
                    BucketName = _Bucket,
                    Key = _Key,
                    UploadId = _UploadId,
                    PartNumber = _CurrentPart++,
                    PartSize = partStream.Length,
                    InputStream = partStream
                };

                // wait for an upload slot to free up if we have too many parallel uploads
                if( _RunningTasks.Count >= MAX_PARALLEL_UPLOADS )
                {
                    // A faulted or completed task both free a slot. Only the finished task is
                    // removed from the list.
                    var index = Task.WaitAny(_RunningTasks.ToArray());
                    _RunningTasks.RemoveAt(index);
                }

                var uploadTask = Utility.Utility.RetryActionAsync(async () =>
                {
                    UploadPartResponse uploadResponse = await _Client.UploadPartAsync(uploadRequest, _TokenSource.Token);
                    _UploadResponses.Add(uploadResponse);
                    partStream.Dispose();
                }, 5, 1000, async (ex) => { await HandleError(); return false; }, false, null, _TokenSource.Token);
                _RunningTasks.Add(uploadTask);
            }
            catch( Exception ex )
            {
                // This catch covers only the synchronous setup and Start. Failures inside the
                // background part upload go to the retry handler instead.
                await HandleError();
                Utility.Log.Error("Aborting multipart upload", ex);
                throw;
            }
        }


        /// <summary>
        /// Whether an UploadId exists decides the path: it is set only once a part has been sent.
        /// </summary>
        public async Task Complete()
        {
            if( _UploadId == null )
            {
                await CompleteSingle();
            }
            else
            {
                await CompleteMultipart();
            }
        }

        /// <summary>
        /// Throws when nothing was ever added. The buffer is written sequentially, so its Position
        /// equals the number of bytes held.
        /// </summary>
        private async Task CompleteSingle()
        {
            if( _CurrentStream == null )
            {
                throw new InvalidOperationException("Failed to complete upload: no data was added.");
            }

            int fileSize = (int)_CurrentStream.Position;
            using( var ms = new MemoryStream(fileSize) )
            {
                _CurrentStream.Seek(0, SeekOrigin.Begin);
                CopyBytes(_CurrentStream, ms, fileSize);

                await Utility.Utility.RetryAction(async () => await AxStorage.UploadStreamToFileAsync(ms, _Bucket, _Key));
            }

        }

        /// <summary>
        /// The leftover partial buffer is sent as the last part. Task.WaitAll then blocks until
        /// every part task finishes and throws AggregateException if any of them failed. The
        /// completion request carries the ETags collected from all part responses.
        /// </summary>
        private async Task CompleteMultipart()
        {
            if( _Client == null )
            {
                return;
            }

            try
            {
                if( _CurrentStream != null )
                {
                    int fileSize = (int)_CurrentStream.Position;
                    var ms = new MemoryStream(fileSize);
                    _CurrentStream.Seek(0, SeekOrigin.Begin);
                    CopyBytes(_CurrentStream, ms, fileSize);
                    _CurrentStream.Dispose();

                    await UploadPart(ms);
                }

                Task.WaitAll(_RunningTasks.ToArray());

                await Utility.Utility.RetryAction(async () =>
                {
                    CompleteMultipartUploadRequest compRequest = new CompleteMultipartUploadRequest()
                    {
                        BucketName = _Bucket,
                        Key = _Key,
                        UploadId = _UploadId
                    };
                    compRequest.AddPartETags(_UploadResponses);
                    await _Client.CompleteMultipartUploadAsync(compRequest);
                });
            }
            catch( Exception ex )
            {
                await HandleError();
                Utility.Log.Error("Aborting multipart upload", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns true only for the first caller, and only when a client exists.
        /// </summary>
        private bool TryAbort()
        {
            lock( _AbortLock )
            {
                if( _Aborted || (_Client == null ))
                {
                    return false;
                }
                else
                {
                    _Aborted = true;
                    return true;
                }
            }
        }

        /// <summary>
        /// Skips the abort when there is no client or when another caller has already aborted.
        /// </summary>
        private async Task HandleError()
        {
            if( _Client == null )
            {
                return;
            }

            if( !TryAbort() )
            {
                return;
            }
            // the current solution aborts but does not delete any pending uploads. This will result in AWS automatically cleaning these up eventually.
            // if we chose to keep these pending uploads then we must twerk the retry logic to be able to keep retrying the abort until it succeeds.
            // there is no risk of incurring storage charges as these aborted uploads will eventually always be cleaned up by aws
            // see comments here: https://stackoverflow.com/questions/45879315/should-i-abort-the-multipart-upload-after-the-exception-in-s3
            // and here: https://stackoverflow.com/questions/37125630/do-i-need-to-abort-incomplete-multipart-uploads-to-stop-incurring-charges
            await Utility.Utility.RetryAction(async () =>
            {
                AbortMultipartUploadRequest abortMPURequest = new AbortMultipartUploadRequest
                {
                    BucketName = _Bucket,
                    Key = _Key,
                    UploadId = _UploadId
                };

                await _Client.AbortMultipartUploadAsync(abortMPURequest);

                // The token is cancelled only after the abort request succeeds within the retried
                // action, and that stops the pending part uploads.
                if( !_TokenSource.IsCancellationRequested )
                {
                    _TokenSource.Cancel();
                }

            });
        }

        private void Cleanup()
        {
            _TokenSource?.Dispose();
        }
        /// <summary>
        /// Dispose only releases the token source; it neither completes nor aborts the upload.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }
    }
}
