/*
 * Uploads written bytes as one S3 multipart upload. Write cuts the data into 5 MB parts and queues
 * each full part in a bounded queue, blocking the writer when the queue is full. A long-running
 * task drains the queue, uploading up to maxParallelStream parts at once and collecting their
 * ETags. Dispose queues the final partial part, waits for the task, then completes or aborts the
 * upload. Failures from any thread collect in _exceptions: they surface on the next Write, or on
 * Dispose as an AggregateException. A failed part also cancels the shared token to stop the
 * remaining work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Replay.Logging;

namespace Replay.Common.Implementation.Cloud.Amazon
{
    internal sealed class AmazonWriteStream: Stream
    {
        /// <summary>
        /// Every part except the last is exactly this size, because Write splits at this boundary.
        /// </summary>
        public const int PartSize = 5*1024*1024; // Part size must be at least 5 MB.

        /// <summary>
        /// Capacity of the part queue: with 5 MB parts, up to 50 MB can wait, besides the parts
        /// being uploaded and the one being filled.
        /// </summary>
        private const int MaxBufferDeep = 10;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly IAmazonS3 _client;
        private readonly string _bucketName;
        private readonly string _key;
        private readonly string _uploadId;
        private readonly int _maxParallelStream;
        /// <summary>
        /// Serialises Dispose calls that pass the IsDisposed check at the same time.
        /// </summary>
        private readonly object _disposeLock;
        private readonly CancellationToken _cancellationToken;
        private readonly Action<ulong> _progressCallback;

        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;
        private DataItem _currentDataItem;
        private BlockingCollection<DataItem> _dataCollection;
        /// <summary>
        /// Filled concurrently by the upload workers, then read as the completion's part list.
        /// </summary>
        private BlockingCollection<PartETag> _partEtags;
        /// <summary>
        /// Errors from the writer thread and the upload task; a non-empty collection makes every
        /// later Write throw.
        /// </summary>
        private BlockingCollection<Exception> _exceptions;
        private int _partNumber;
        private long _position;
        /// <summary>
        /// 0 or 1, changed only through Interlocked.
        /// </summary>
        private int _disposed;

        public AmazonWriteStream(IAmazonS3 client, string bucketName, string key, int maxParallelStream, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            _client = client;
            _bucketName = bucketName;
            _key = key;
            _maxParallelStream = maxParallelStream;
            _disposed = 0;
            _progressCallback = progressCallback;
            _disposeLock = new object();
            // Pre-increment makes the first part number 1.
            _currentDataItem = new DataItem(PartSize, ++_partNumber);
            _cancellationTokenSource = cancellationToken.CreateLinkedSource();
            // The token comes from the owned source, so the Cancel calls in ProcessDataItem stop
            // the consumer and make IsValid throw.
            _cancellationToken = _cancellationTokenSource.Token;
            _dataCollection = new BlockingCollection<DataItem>(MaxBufferDeep);
            _partEtags = new BlockingCollection<PartETag>();
            _exceptions = new BlockingCollection<Exception>();
            var request = new InitiateMultipartUploadRequest
            {
                BucketName = _bucketName,
                Key = _key
            };
            // The upload id is obtained before the consumer starts; if this call throws, no task
            // is started.
            _uploadId = _client.InitiateMultipartUpload(request).UploadId;
            // LongRunning gives the consumer its own thread instead of tying up a pool thread
            // while it blocks on the queue.
            _task = Task.Factory.StartNew(ProcessData, TaskCreationOptions.LongRunning);
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            // The count of bytes accepted by Write, not the count already uploaded.
            get { return _position; }
        }

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException(); }
        }

        private bool IsDisposed
        {
            // Compares 1 with 1, so this is an atomic read that never changes the flag.
            get { return Interlocked.CompareExchange(ref _disposed, 1, 1) == 1; }
        }

        public override void Flush()
        {}

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Splits the input at part boundaries: if the current part holds 4 MB and 2 MB arrive, 1
        /// MB fills the part, FlushBuffer queues it, and the loop opens the next part for the
        /// remaining 1 MB.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            IsValid();

            var offSet = offset;
            var countOfBytes = count;
            while (countOfBytes > 0)
            {
                if (_currentDataItem == null)
                {
                    _currentDataItem = new DataItem(PartSize, ++_partNumber);
                }

                int numBytesToWrite;

                if (_currentDataItem.DataSize + countOfBytes > PartSize)
                {
                    numBytesToWrite = PartSize - _currentDataItem.DataSize;
                }
                else
                {
                    numBytesToWrite = countOfBytes;
                }

                countOfBytes -= numBytesToWrite;
                _currentDataItem.Write(buffer, offSet, numBytesToWrite);

                offSet += numBytesToWrite;
                _position += numBytesToWrite;

                // Without force only a full part is queued, and the call can block while the queue
                // holds MaxBufferDeep parts.
                FlushBuffer();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Only the first Dispose does the work; a later one returns without closing anything.
            if (IsDisposed)
            {
                return;
            }

            lock (_disposeLock)
            {
                if (disposing)
                {
                    // Must run before the collections below are disposed, since it flushes, waits
                    // for the task and reads the ETags.
                    CloseStream();
                    if (_partEtags != null)
                    {
                        _partEtags.Dispose();
                        _partEtags = null;
                    }
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                        _cancellationTokenSource = null;
                    }
                    if (_dataCollection != null)
                    {
                        _dataCollection.Dispose();
                        _dataCollection = null;
                    }
                    // The task is disposed only if it has finished.
                    if (_task != null && _task.IsCompleted)
                    {
                        _task.Dispose();
                        _task = null;
                    }
                    base.Dispose(true);
                    Interlocked.CompareExchange(ref _disposed, 1, 0);

                    try
                    {
                        // All errors from writing, uploading, completing or aborting are thrown
                        // together once the stream is closed; the finally block still releases the
                        // collection.
                        if (_exceptions.Any())
                        {
                            throw new AggregateException(_exceptions.ToArray());
                        }
                    }
                    finally
                    {
                        if (_exceptions != null)
                        {
                            _exceptions.Dispose();
                            _exceptions = null;
                        }
                    }
                }
                else
                {
                    base.Dispose(false);
                    Interlocked.CompareExchange(ref _disposed, 1, 0);
                }
            }
        }

        /// <summary>
        /// Runs the end of the upload: queue the final part, let the consumer drain and stop, then
        /// complete or abort.
        /// </summary>
        private void CloseStream()
        {
            try
            {
                // Queues the final partial part; a failure is recorded rather than thrown, so that
                // the complete or abort step still runs.
                FlushBuffer(true);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Process data task failed.");
                _exceptions.Add(e);
            }

            // Ends the consuming enumerable, so Parallel.ForEach returns once the queued parts are
            // processed.
            _dataCollection.CompleteAdding();

            try
            {   
                // task should be completed before complete upload request.
                try
                {
                    _task.Wait();
                }
                catch (Exception) { _task.IgnoreExceptions(); }

                // Completion needs at least one ETag and no recorded error; otherwise the upload
                // is aborted.
                if (_partEtags.Any() && !_exceptions.Any())
                {
                    var request = new CompleteMultipartUploadRequest
                    {
                        BucketName = _bucketName,
                        Key = _key,
                        UploadId = _uploadId,
                        PartETags = _partEtags.ToList(),
                    };
                    _client.CompleteMultipartUpload(request);
                }
                else
                {
                    // An upload that cannot be completed is aborted so its stored parts are released.
                    var abortRequest = new AbortMultipartUploadRequest
                    {
                        BucketName = _bucketName,
                        Key = _key,
                        UploadId = _uploadId,
                    };
                    _client.AbortMultipartUpload(abortRequest);
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Process data task failed.");
                _exceptions.Add(e);
            }
        }

        /// <summary>
        /// Queues the current part; without force, only once it is full.
        /// </summary>
        private void FlushBuffer(bool force = false)
        {
            IsValid();
            if (_currentDataItem == null || (_currentDataItem.DataSize < PartSize && !force))
            {
                return;
            }

            // if amazon file is empty
            // also we can't complete upload without etags
            if (_currentDataItem.DataSize == 0 && force && _position > 0)
            {
                return;
            }

            // Blocks while the queue is full, and throws if the token is cancelled while waiting.
            _dataCollection.Add(_currentDataItem, _cancellationToken);
            // Cleared so that the next Write allocates a fresh part with the next number.
            _currentDataItem = null;
        }

        /// <summary>
        /// Body of the consumer task. It records failures instead of throwing, because nothing
        /// observes the task's exception; CloseStream only waits on it.
        /// </summary>
        private void ProcessData()
        {
            try
            {
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = _maxParallelStream,
                    CancellationToken = _cancellationToken
                };
                
                // The consuming enumerable blocks until a part is queued or adding is completed,
                // and stops early on cancellation.
                Parallel.ForEach(SingleItemPartitioner.Create(_dataCollection.GetConsumingEnumerable(_cancellationToken)), options, ProcessDataItem);
            }
            catch (AggregateException e)
            {                
                _logger.DebugException(e, "Failed to process data.");
                // Cancellation errors are dropped from the aggregate, since the failure that
                // triggered an internal cancel is already recorded by ProcessDataItem.
                _exceptions.Add(new AggregateException(e.Flatten().InnerExceptions.Where(ex => !(ex is OperationCanceledException))));
            }
            catch(OperationCanceledException e)
            {
                _logger.DebugException(e, "Failed to process data.");
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to process data.");
                _exceptions.Add(e);
            }
        }

        /// <summary>
        /// Uploads one part and records its ETag; any failure is recorded and cancels the whole
        /// upload.
        /// </summary>
        private void ProcessDataItem(DataItem item)
        {
            // Stops a queued part from being uploaded once an error is recorded or the token is
            // cancelled.
            IsValid();

            try
            {
                // MemoryStream because it can reset position
                using (var data = item.GetReadStream())
                {
                    var request = new UploadPartRequest
                    {
                        BucketName = _bucketName,
                        Key = _key,
                        InputStream = data,
                        UploadId = _uploadId,
                        PartNumber = item.PartNumber,
                        PartSize = item.DataSize,
                    };

                    var response = _client.UploadPart(request);

                    if (_progressCallback != null)
                    {
                        // Progress is reported per completed part, in part-sized steps.
                        _progressCallback(Convert.ToUInt64(item.DataSize));
                    }

                    var eTag = response.ETag;
                    // Uses the part number from the response when present, otherwise the number
                    // the part was created with.
                    var partNumber = response.PartNumber ?? item.PartNumber;
                    if (eTag != null)
                    {
                        _partEtags.Add(new PartETag(partNumber, eTag));
                    }
                }
            }
            catch (AmazonServiceException e)
            {
                _logger.DebugException(e, "Failed to upload data {0}", item.DataSize);
                // current stream is failed. Upload stream should be canceled.
                _exceptions.Add(new InvalidOperationException("Connection lost. Check your internet connection."));
                _cancellationTokenSource.Cancel(); // strong cancel
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to upload data {0}", item.DataSize);
                _exceptions.Add(e);
                _cancellationTokenSource.Cancel(); // strong cancel
            }
        }

        /// <summary>
        /// Checked in this order: disposed, recorded errors, then cancellation. It runs on every
        /// Write and flush and before every part upload.
        /// </summary>
        private void IsValid()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            if (_exceptions.Any())
            {
                throw new AggregateException(_exceptions);
            }

            _cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// A fixed PartSize buffer filled from the front; the lock keeps Write and GetReadStream
        /// from overlapping.
        /// </summary>
        private class DataItem
        {
            private readonly object _dataLock;
            public DataItem(int bufferSize, int partNumber)
            {
                PartNumber = partNumber;
                Buffer = new byte[bufferSize];
                DataSize = 0;
                _dataLock = new object();
            }

            public int PartNumber { get; private set; }

            public int DataSize { get; private set; }

            private byte[] Buffer { get; set; }

            public void Write(byte[] buffer, int offset, int count)
            {
                lock (_dataLock)
                {
                    // Callers pass a count that fits the space left; Write never lets DataSize
                    // exceed PartSize.
                    Array.Copy(buffer, offset, Buffer, DataSize, count);
                    DataSize += count;
                }
            }

            public MemoryStream GetReadStream()
            {
                lock (_dataLock)
                {
                    // A read-only view of just the filled bytes; an empty part gives an empty
                    // stream.
                    return DataSize > 0 ? new MemoryStream(Buffer, 0, DataSize) : new MemoryStream();
                }
            }
        }
    }
}
