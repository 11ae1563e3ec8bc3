/*
 * Uploads an object as numbered segments while the caller writes sequentially. Write fills
 * DataItem parts of _partSize bytes, each backed by a circular buffer. Each full part goes into a
 * bounded BlockingCollection, and a long-running task consumes it with Parallel.ForEach, uploading
 * up to _maxParallelStream segments at once. A failed upload is stored in _exceptions and cancels
 * the shared token, so the next write throws. Disposing finishes the upload: it queues the last
 * part, waits for the consumer, commits only if nothing failed, and throws collected errors as an
 * AggregateException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Concurrent.Partitioners;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Buffers;
using Replay.Common.Ioc;
using net.openstack.Core.Exceptions;
using net.openstack.Providers.Rackspace;

namespace Replay.Common.Implementation.Cloud.OpenStack
{
	internal sealed class OpenstackWriteStream : Stream
	{
        #region Logger

        private static readonly Logging.ILogger _logger = Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion

        #region Fields

        private readonly CloudFilesProvider _filesProvider;
	    private readonly string _containerName;
	    private readonly string _objectName;
		
		/// <summary>
		/// Serializes Dispose; _disposed itself is read and set through Interlocked.
		/// </summary>
		private readonly object _disposeLock;

		private readonly int _maxParallelStream;
        private readonly long _partSize;
        private readonly int _chunkSize;
        private readonly CancellationToken _cancellationToken;
	    private readonly Action<ulong> _progressCallback;
        private readonly ICircularBufferFactory _circularBufferFactory;

        /// <summary>
        /// Built from the caller's token; cancelling it stops both the consumer task and further
        /// writes.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private Task _task;
        private BlockingCollection<Exception> _exceptions;
        /// <summary>
        /// Bounded by bufferCapacity, so Write blocks once that many full parts are waiting for
        /// upload.
        /// </summary>
        private BlockingCollection<DataItem> _dataCollection;
        /// <summary>
        /// The part being filled; null after it is queued, until the next Write creates a new one.
        /// </summary>
        private DataItem _currentDataItem;

	    private long _position;
		private int _disposed;
		/// <summary>
		/// Part numbers start at 0 for the part created in the constructor and increase by one for
		/// each later part.
		/// </summary>
		private int _partNumber;

	    #endregion

		public OpenstackWriteStream(CloudFilesProvider filesProvider, string containerName, string objectName, int maxParallelStream, long partSize, int bufferCapacity, int chunkSize, CancellationToken cancellationToken, Action<ulong> progressCallback)
		{
            _circularBufferFactory = Container.Current.Resolve<ICircularBufferFactory>();

            _filesProvider = filesProvider;
			_maxParallelStream = maxParallelStream;
			_containerName = containerName;
			_objectName = objectName;
            _partSize = partSize;
		    _chunkSize = chunkSize;
		    _partNumber = 0;
			_currentDataItem = new DataItem(_partSize, _partNumber, _circularBufferFactory);
            
			_cancellationTokenSource = CancellationTokenExtensions.CreateLinkedSource(cancellationToken);
            _cancellationToken = _cancellationTokenSource.Token;
            _dataCollection = new BlockingCollection<DataItem>(bufferCapacity);
			_exceptions = new BlockingCollection<Exception>();
			_progressCallback = progressCallback;
			_disposeLock = new object();
			_disposed = 0;

            // Starts the consumer at once so parts upload while writing continues.
            _task = Task.Factory.StartNew(ProcessData, TaskCreationOptions.LongRunning);
		}

        #region Stream overrides

        public override bool CanRead
	    {
		    get
		    {
			    return true;
		    }
	    }

	    public override bool CanSeek
	    {
		    get
		    {
			    return false;
		    }
	    }

	    public override bool CanWrite
	    {
		    get
		    {
			    return true;
		    }
	    }

	    /// <summary>
	    /// Length and Position both equal the total bytes accepted by Write, not the bytes already
	    /// uploaded.
	    /// </summary>
	    public override long Length
	    {
			get
			{
				return _position;
			}
	    }

	    public override long Position
	    {
			get
			{
				return _position;
			}
			set
			{
				throw new NotSupportedException();
			}
	    }

	    private bool IsDisposed
	    {
		    get
		    {
				// CompareExchange with equal value and comparand never changes the field, so this
				// is an atomic read.
				return Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;
		    }
	    }

	    /// <summary>
	    /// Splits input across parts. With a 100-byte part holding 70 bytes, a 50-byte write puts
	    /// 30 bytes in it and queues it, then starts the next part with the other 20. Each pass may
	    /// block in FlushBuffer while the queue is full, and throws if the stream is disposed,
	    /// cancelled or a segment upload failed.
	    /// </summary>
	    public override void Write(byte[] buffer, int offset, int count)
	    {
            IsValid();

            int currentOffset = offset;

	        int remain = count;
	        while (remain > 0)
	        {
	            int amountToWrite;
	            if (_currentDataItem == null)
	            {
	                _currentDataItem = new DataItem(_partSize, ++_partNumber, _circularBufferFactory);
	            }

                if (_currentDataItem.DataSize + remain > _partSize)
	            {
	                amountToWrite = (int)(_partSize - _currentDataItem.DataSize);
	            }
	            else
	            {
	                amountToWrite = remain;
	            }
	            remain -= amountToWrite;

	            _currentDataItem.Write(buffer, currentOffset, amountToWrite);
                currentOffset += amountToWrite;

	            _position += amountToWrite;
	            FlushBuffer();
	        }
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
		/// Does nothing; parts are queued only when full or at dispose.
		/// </summary>
		public override void Flush()
		{
		}

		/// <summary>
		/// Calls after the first return at once. With disposing true it closes and commits the
		/// upload, releases parts still queued, then throws collected errors after the stream is
		/// already marked disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
	    {
            if (IsDisposed)
            {
                return;
            }
            
			lock (_disposeLock)
			{
				if (disposing)
				{
                    // Runs before the queue and token source are disposed, because it still uses
                    // them to queue the last part and wait for the consumer.
                    CloseStream();

				    if (_cancellationTokenSource != null)
				    {
				        _cancellationTokenSource.Dispose();
				        _cancellationTokenSource = null;
				    }

                    if (_currentDataItem != null)
                    {
                        _currentDataItem.Dispose();
                        _currentDataItem = null;
                    }

					if (_dataCollection != null)
					{
                        foreach (var item in _dataCollection)
                        {
                            item.Dispose();
                        }

						_dataCollection.Dispose();
						_dataCollection = null;
					}

				    // The task is released only when finished; Task.Dispose throws for a task
				    // still running.
				    if (_task != null && _task.IsCompleted)
				    {
				        _task.Dispose();
				        _task = null;
				    }

					base.Dispose(true);
					// Marked disposed only after CloseStream, because FlushBuffer's IsValid check
					// would otherwise throw on the final flush.
					Interlocked.CompareExchange(ref _disposed, 1, 0);

					try
					{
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

	    #endregion

        #region Implementation

        /// <summary>
        /// Queues the final part with force, completes the queue so the consumer's enumeration
        /// ends, and waits for all uploads. It commits the segments into the object only when no
        /// error was recorded; errors from each stage are collected, not thrown.
        /// </summary>
        private void CloseStream()
        {
            try
            {
                FlushBuffer(true);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Process data task failed.");
                _exceptions.Add(e);
            }

            _dataCollection.CompleteAdding();

            try
            {
                try
                {
                    _task.Wait();
                }
                catch (Exception)
                {
                    _task.IgnoreExceptions();
                }

                if (!_exceptions.Any())
                {
                    _filesProvider.CommitObject(_containerName, _objectName);
                }
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Process data task failed.");
                _exceptions.Add(e);
            }
        }

        /// <summary>
        /// Queues the current part when it is full, or when forced whatever its fill. A forced
        /// flush skips an empty part if data was written earlier, but a stream with no data still
        /// queues its empty part 0 so the object gets a segment.
        /// </summary>
        private void FlushBuffer(bool force = false)
		{
			IsValid();

		    if (_currentDataItem == null || (_currentDataItem.DataSize < _partSize && !force))
		    {
		        return;
		    }

		    if (_currentDataItem.DataSize == 0 && force && _position > 0)
		    {
		        return;
		    }
            
		    // Blocks while the queue is at capacity; the token lets cancellation release a blocked
		    // writer.
		    _dataCollection.Add(_currentDataItem, _cancellationToken);
		    _currentDataItem = null;
		}

		/// <summary>
		/// Throws on disposal, on any recorded upload error, or on cancellation; checked before
		/// writes, flushes and each segment upload.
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
        /// Runs on the background task. SingleItemPartitioner makes Parallel.ForEach take parts one
        /// at a time from the queue. Cancellations are filtered out of aggregated failures, and a
        /// bare cancellation is only logged, so the errors that remain are the ones ProcessDataItem
        /// recorded.
        /// </summary>
        private void ProcessData()
        {
            try
			{
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = _maxParallelStream, CancellationToken = _cancellationToken };
                Parallel.ForEach(SingleItemPartitioner.Create(_dataCollection.GetConsumingEnumerable(_cancellationToken)), parallelOptions, ProcessDataItem);
            }
            catch (AggregateException e)
            {
                _logger.DebugException(e, "Failed to process data.");
                _exceptions.Add(new AggregateException(e.Flatten().InnerExceptions.Where(e1 => !(e1 is OperationCanceledException))));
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

        /// <summary>
        /// Uploads one part as segment PartNumber, turning the library's cumulative progress into
        /// increments. On failure it records the error and cancels the token so other uploads and
        /// later writes stop; the part's buffer is released in every case.
        /// </summary>
        private void ProcessDataItem(DataItem item)
        {
            IsValid();

            try
            {
                using (Stream itemStream = item.GetReadStream())
                {
                    Action<long> progressCallback = null;
                    if (_progressCallback != null)
                    {
                        long lastTransferredDataSize = 0;
                        progressCallback = l =>
                        {
	                        long newTransferredDataSize = l - lastTransferredDataSize;
                            lastTransferredDataSize = l;
							_progressCallback((ulong)newTransferredDataSize);
                        };
                    }
					_filesProvider.CreateObjectSegment(_containerName, itemStream, _objectName, item.PartNumber, chunkSize: _chunkSize, progress: progressCallback);
                }
                
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to upload data {0}", item.DataSize);

                _exceptions.Add(e);
                _cancellationTokenSource.Cancel();
            }
            finally
            {
                item.Dispose();
            }
        }

        /// <summary>
        /// Holds one segment's data in a circular buffer sized to the part size and named from a
        /// new Guid and the part number; DataSize counts bytes written.
        /// </summary>
        private class DataItem : IDisposable
        {
            private ICircularBuffer _buffer;
            private long _dataSize;

            public DataItem(long fileSize, int partNumber, ICircularBufferFactory circularBufferFactory)
            {
                string fileName = string.Format(CultureInfo.InvariantCulture, "{0}_item_{1}", Guid.NewGuid(), partNumber);
                _buffer = circularBufferFactory.Create(fileName, fileSize);

                PartNumber = partNumber;
            }

            public int PartNumber { get; private set; }

            public long DataSize
            {
                get { return _dataSize; }
            }

            public Stream GetReadStream()
            {
                // An empty part is read from an empty MemoryStream instead of the circular buffer.
                if (DataSize == 0)
                {
                    return new MemoryStream(new byte[0], false);
                }
                else
                {
                    return _buffer.GetReadStream();
                }
            }

            public void Write(byte[] buffer, int offset, int count)
            {
                _buffer.Write(buffer, offset, count);
                _dataSize += count;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                // The buffer is released once; later calls find the field null and return.
                if (!disposing || _buffer == null) 
                {
                    return;
                }

                _buffer.Dispose();
                _buffer = null;
            }
        }

        #endregion
	}
}
