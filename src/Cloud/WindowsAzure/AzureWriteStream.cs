using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Logging;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    /// <summary>
    /// Upload a file to the Azure cloud. Be aware you need to cleanup
    /// the bucket if the upload breaks.
    /// The concept of this method is simple, data is cached in ram and uploaded
    /// parallel to azure cloud.
    /// </summary>
    internal sealed class AzureWriteStream
        : Stream
    {
        /// <summary>
        /// Defines the part size in bytes. Azure can upload a blob
        /// in block up to 4mb.
        /// </summary>
        public const int PartSize = 4 << 20; // 4mb

        /// <summary>
        /// The upload queue holds at most this many full parts, so with 4 MB parts Write blocks
        /// once about 40 MB is waiting, which bounds memory use.
        /// </summary>
        private const int MaxBufferDeep = 10;
        private readonly CloudBlockBlob _blob;
        private readonly BlobRequestOptions _blobRequestOptions;
        private readonly int _maxParallelStream;

        private readonly object _disposeLock;
        private readonly CancellationToken _cancellationToken;

        private readonly Action<ulong> _progressCallback;
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;

        private DataItem _currentDataItem;
        private BlockingCollection<DataItem> _dataCollection;
        private BlockingCollection<string> _partIds;
        private BlockingCollection<Exception> _exceptions;

        private int _partNumber;
        private long _position;

        private int _disposed;

        public AzureWriteStream(CloudBlockBlob blob, BlobRequestOptions blobRequestOptions, int maxParallelStream, CancellationToken cancellationToken, Action<ulong> progressCallback)
        {
            _blob = blob;
            _blobRequestOptions = blobRequestOptions;
            _maxParallelStream = maxParallelStream;

            _disposed = 0;
            _disposeLock = new object();

            _progressCallback = progressCallback;

            // Part numbers start at 1 and rise by one per buffer; the block ids derived from them
            // keep the order of the data.
            _currentDataItem = new DataItem(PartSize, ++_partNumber);

            // Linked so a failed block upload can cancel the whole stream without cancelling the
            // caller's token.
            _cancellationTokenSource = CancellationTokenExtensions.CreateLinkedSource(cancellationToken);
            _cancellationToken = _cancellationTokenSource.Token;

            _dataCollection = new BlockingCollection<DataItem>(MaxBufferDeep);
            _exceptions = new BlockingCollection<Exception>();
            _partIds = new BlockingCollection<string>();

            // The consumer runs for the life of the stream and only ends after CompleteAdding is
            // called on the queue.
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
            get { return _position; }
        }

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException(); }
        }

        private bool IsDisposed
        {
            // Compare-exchange of 1 with 1 never changes the flag; it is used only as an atomic
            // read.
            get { return Interlocked.CompareExchange(ref _disposed, 1, 1) == 1; }
        }

        public override void Flush()
        {
            // no flush
        }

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
        /// Think of this as the entry point. When Write is called, it fills
        /// a buffer up to the part size. Once the buffer is full, it is queued
        /// for upload. The last part and the block list are written when the
        /// stream is disposed.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Throws if the stream is disposed, a block upload already failed, or the token was
            // cancelled, so writes stop after the first error.
            IsValid();

            var offsetForBuffer = offset;
            var numberOfBytesToAppend = count;

            while (numberOfBytesToAppend > 0)
            {
                if (_currentDataItem == null)
                {
                    _currentDataItem = new DataItem(PartSize, ++_partNumber);
                }

                int currentNumberBytes;
                // Only the bytes that fit in the current part are copied; e.g. 3 MB already
                // buffered and 2 MB incoming copies 1 MB now and the remaining 1 MB into the next
                // part.
                if (_currentDataItem.DataSize + numberOfBytesToAppend > PartSize)
                {
                    currentNumberBytes = PartSize - _currentDataItem.DataSize;
                }
                else
                {
                    currentNumberBytes = numberOfBytesToAppend;
                }

                numberOfBytesToAppend -= currentNumberBytes;

                _currentDataItem.Write(buffer, offsetForBuffer, currentNumberBytes);
                offsetForBuffer += currentNumberBytes;

                _position += currentNumberBytes;

                // should only flush buffer when the size reaches the part size
                FlushBuffer(false);
            }
        }

        #region disposable

        protected override void Dispose(bool disposing)
        {
            // Checked before taking the lock, so a second Dispose returns without flushing or
            // committing again.
            if (IsDisposed)
            {
                return;
            }

            lock (_disposeLock)
            {
                if (disposing)
                {
                    // Must run before the collections below are disposed, because it still adds to
                    // them and waits on the upload task.
                    CloseStream();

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

                    if (_partIds != null)
                    {
                        _partIds.Dispose();
                        _partIds = null;
                    }

                    // The task is disposed only when finished; a task still running cannot be
                    // disposed.
                    if (_task != null && _task.IsCompleted)
                    {
                        _task.Dispose();
                        _task = null;
                    }

                    base.Dispose(disposing: true);
                    Interlocked.CompareExchange(ref _disposed, 1, 0);

                    try
                    {
                        // Errors from the final flush, the uploads or the commit surface here, so
                        // a failed upload shows up on Dispose.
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
                    base.Dispose(disposing: false);
                    Interlocked.CompareExchange(ref _disposed, 1, 0);
                }
            }
        }

        private void CloseStream()
        {
            try
            {
                FlushBuffer(force: true);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Process data task failed.");
                _exceptions.Add(e);
            }

            // Ends the consuming enumerable so the parallel loop finishes once the queued parts
            // are uploaded.
            _dataCollection.CompleteAdding();

            try
            {
                try
                {
                    // wait here for the ending
                    _task.Wait();
                }
                catch (Exception)
                {
                    // Errors are already recorded in _exceptions by ProcessData; this only marks
                    // the task's exception as observed.
                    _task.IgnoreExceptions();
                }

                // The block list is committed only when every part uploaded, so the blob never
                // exposes a partial upload.
                if (!_exceptions.Any())
                {
                    // Block ids were added in part order, and that order decides the order of data
                    // in the committed blob.
                    _blob.PutBlockList(_partIds, null, _blobRequestOptions, null);
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Process data task failed.");
                _exceptions.Add(e);
            }
        }

        #endregion disposable

        /// <summary>
        /// Queues the current buffer for upload once it is full, or whatever
        /// remains of it when forced on the final flush.
        /// </summary>
        /// <param name="force">Indicates whether to flush the last item.</param>
        private void FlushBuffer(bool force = false)
        {
            IsValid();

            // check if there is data and enough data just to try next
            if (_currentDataItem == null || (_currentDataItem.DataSize < PartSize && !force))
            {
                return;
            }

            // sanity check if the data has size
            if (_currentDataItem.DataSize == 0)
            {
                return;
            }

            // push data to the part ids array
            _partIds.Add(_currentDataItem.BlockId);

            // add data item
            _dataCollection.Add(_currentDataItem, _cancellationToken);

            // and discard
            _currentDataItem = null;
        }

        /// <summary>
        /// Consumes the queued parts and uploads them in parallel.
        /// </summary>
        private void ProcessData()
        {
            try
            {
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = _maxParallelStream,
                    CancellationToken = _cancellationToken,
                };

                // A single-item partitioner stops Parallel.ForEach from taking items in chunks, so
                // each worker pulls one part at a time.
                var partioner = SingleItemPartitioner.Create(_dataCollection.GetConsumingEnumerable(_cancellationToken));
                Parallel.ForEach(partioner, parallelOptions, ProcessDataItem);
            }
            catch (AggregateException e)
            {
                _logger.DebugException(e, "Failed to process data.");
                // Cancellations caused by a failed block are dropped so only the real failures are
                // reported.
                _exceptions.Add(new AggregateException(e.Flatten().InnerExceptions.Where(ex => !(ex is OperationCanceledException))));
            }
            catch (OperationCanceledException e)
            {
                _logger.DebugException(e, "Failed to process data.");
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to process data.");
                _exceptions.Add(e);
            }
        }

        private void ProcessDataItem(DataItem item)
        {
            IsValid();

            try
            {
                using (var stream = item.GetReadStream())
                {
                    _blob.PutBlock(item.BlockId, stream, null, null, _blobRequestOptions, null);

                    if (_progressCallback != null)
                    {
                        // Reports the byte count of this block only, not a running total.
                        _progressCallback((ulong)item.DataSize);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to upload data {0}", item.DataSize);
                _exceptions.Add(e);
                // Stops the other uploads and makes later Write calls throw.
                _cancellationTokenSource.Cancel();
            }
        }

        private void IsValid()
        {
            // check if has been disposed
            if (IsDisposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }

            // check if we have any exceptions and rollup
            if (_exceptions.Any())
            {
                throw new AggregateException(_exceptions);
            }

            _cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// This data structure is used to store the data before uploading it as
        /// a block. It's a simple byte array / pointer pair with a little
        /// write method for copying bytes and advancing the pointer.
        /// </summary>
        private class DataItem
        {
            private readonly object _dataLock;

            public DataItem(int bufferSize, int partNumber)
            {
                Buffer = new byte[bufferSize];
                DataSize = 0;
                // Ids are zero-padded to seven digits so every block id encodes to the same
                // length, as block ids in one blob must; e.g. part 12 becomes "0000012" before
                // Base64.
                BlockId = Convert.ToBase64String(Encoding.UTF8.GetBytes(partNumber.ToString("d7", CultureInfo.InvariantCulture)));
                _dataLock = new object();
            }

            public int DataSize
            {
                get;
                private set;
            }

            public string BlockId
            {
                get;
                private set;
            }

            private byte[] Buffer
            {
                get;
                set;
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                lock (_dataLock)
                {
                    Array.Copy(buffer, offset, Buffer, DataSize, count);
                    DataSize += count;
                }
            }

            public MemoryStream GetReadStream()
            {
                lock (_dataLock)
                {
                    // The stream wraps the buffer without copying it.
                    return DataSize > 0 ? new MemoryStream(Buffer, 0, DataSize, writable: false) : new MemoryStream();
                }
            }
        }
    }
}
