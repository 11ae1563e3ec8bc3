/*
 * A write-only, non-seekable stream that uploads one Google Cloud Storage object as a sequence of
 * parts. Write fills fixed-size DataItem buffers on the caller's thread and queues each full one
 * into a bounded BlockingCollection. A long-running task takes the items off the queue in order
 * and uploads them. Errors from either side go into _exceptions, and upload failures also cancel
 * the shared token, so a later Write or Dispose throws. Dispose sends the final part, marked last,
 * and blocks until the task ends.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Storage.v1;
using Google.Apis.Storage.v1.Data;
using Object = Google.Apis.Storage.v1.Data.Object;
using Replay.Logging;

namespace Replay.Common.Implementation.Cloud.Google
{
	internal sealed class GoogleWriteStream : Stream
	{
		/// <summary>
		/// The token is linked to the caller's so that internal failures can cancel without
		/// affecting the caller's source. The empty MemoryStream only satisfies Insert. InitUpload
		/// opens the upload session here, so session errors surface from the constructor.
		/// </summary>
		public GoogleWriteStream(StorageService client, string bucketName, string key, CancellationToken cancellationToken, Action<ulong> progressCallback)
		{
			_disposed = 0;
			_progressCallback = progressCallback;
			_disposeLock = new object();
			_currentDataItem = new DataItem(PartSize, 0);
			_cancellationTokenSource = cancellationToken.CreateLinkedSource();
			_cancellationToken = _cancellationTokenSource.Token;
			// At most MaxBufferDeep full parts wait in the queue, and Add blocks the writer beyond
			// that. Buffered memory is therefore about that many parts plus the one being filled.
			_dataCollection = new BlockingCollection<DataItem>(MaxBufferDeep);
			_exceptions = new BlockingCollection<Exception>();
			using (var stream = new MemoryStream())
			{
				Object body = new Object
				{
					Name = key
				};
				_upload = client.Objects.Insert(body, bucketName, stream, ContentType);
				_upload.InitUpload(cancellationToken);
			}
			_task = Task.Factory.StartNew(ProcessData, TaskCreationOptions.LongRunning);
		}

		public override bool CanRead
		{
			get
			{
				return false;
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
		/// Counts bytes accepted by Write, not bytes already uploaded.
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

		/// <summary>
		/// Every part except the last holds exactly PartSize bytes, because Write queues an item
		/// only when it is full.
		/// </summary>
		public const int PartSize = 1310720;

		private const int MaxBufferDeep = 10;

		private const string ContentType = "application/octet-stream";

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly ObjectsResource.InsertMediaUpload _upload;

		private readonly object _disposeLock;

		private CancellationTokenSource _cancellationTokenSource;

		private readonly CancellationToken _cancellationToken;

		private Task _task;

		private DataItem _currentDataItem;

		private readonly Action<ulong> _progressCallback;

		private BlockingCollection<DataItem> _dataCollection;

		private BlockingCollection<Exception> _exceptions;

		private long _position;

		private int _disposed;

		private bool IsDisposed
		{
			get
			{
				// Comparing with 1 and setting 1 never changes _disposed, so this is an atomic
				// read.
				return Interlocked.CompareExchange(ref _disposed, 1, 1) == 1;
			}
		}

		public override void Flush()
		{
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
		/// For example, writing 2,000,000 bytes into an empty item copies 1,310,720 bytes and
		/// queues that part on the first pass. The second pass copies the remaining 689,280 bytes
		/// and keeps them until more data arrives or Dispose runs.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			IsValid();
			int sourceOffset = offset;
			int remainsBytes = count;
			while (remainsBytes > 0)
			{
				if (_currentDataItem == null)
				{
					// The new item's Position is the stream offset of its first byte. Uploads use
					// it to place the part.
					_currentDataItem = new DataItem(PartSize, _position);
				}
				int bytesToWrite;
				if (_currentDataItem.DataSize + remainsBytes > PartSize)
				{
					bytesToWrite = PartSize - _currentDataItem.DataSize;
				}
				else
				{
					bytesToWrite = remainsBytes;
				}
				remainsBytes -= bytesToWrite;
				_currentDataItem.Write(buffer, sourceOffset, bytesToWrite);
				sourceOffset += bytesToWrite;
				_position += bytesToWrite;
				FlushBuffer();
			}
		}

		/// <summary>
		/// Frees the queue and token only after CloseStream has flushed and waited for the task. It
		/// then throws any collected errors as one AggregateException and frees _exceptions either
		/// way.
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
					// A task that is still running is left undisposed.
					if (_task != null && _task.IsCompleted)
					{
						_task.Dispose();
						_task = null;
					}
					base.Dispose(true);
					// The flag is set only after CloseStream. FlushBuffer calls IsValid, which
					// would otherwise throw ObjectDisposedException.
					Interlocked.CompareExchange(ref _disposed, 1, 0);
					try
					{
						if (_exceptions.Any<Exception>())
						{
							throw new AggregateException(_exceptions.ToArray<Exception>());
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

		private void CloseStream()
		{
			try
			{
				// The forced flush sends whatever is buffered as the last part. CompleteAdding
				// then lets the consumer loop exit.
				FlushBuffer(true);
			}
			catch (Exception ex)
			{
				_logger.DebugException(ex, "Process data task failed.");
				_exceptions.Add(ex);
			}
			_dataCollection.CompleteAdding();
			try
			{
				try
				{
					// Waits for the consumer to finish, also after a cancel, so dispose never frees
					// what it still uses.
					_task.Wait();
				}
				catch (Exception)
				{
					_task.IgnoreExceptions();
				}
			}
			catch (Exception ex)
			{
				_logger.DebugException(ex, "Process data task failed.");
				_exceptions.Add(ex);
			}
		}

		private void FlushBuffer(bool force = false)
		{
			IsValid();
			// An empty stream, or one whose size is an exact multiple of PartSize, still gets an
			// empty item so that a last part is always queued.
			if (force && _currentDataItem == null)
			{
				_currentDataItem = new DataItem(PartSize, _position);
			}
			if (_currentDataItem == null || (_currentDataItem.DataSize < PartSize && !force))
			{
				return;
			}
			if (force)
			{
				_currentDataItem.IsLastPart = true;
			}
			// Add blocks while the queue is full and throws once the linked token is cancelled.
			_dataCollection.Add(_currentDataItem, _cancellationToken);
			_currentDataItem = null;
		}

		/// <summary>
		/// Loops until the queue is completed and empty. TryTake returns at once, so the loop keeps
		/// polling while no items are queued.
		/// </summary>
		private void ProcessData()
		{
			try
			{
				while (!_dataCollection.IsCompleted)
				{
					DataItem item;
					if (_dataCollection.TryTake(out item))
					{
						// If the queue reports completed right after a take, this item was the
						// final one, so it is marked last.
						if (_dataCollection.IsCompleted)
						{
							item.IsLastPart = true;
						}
						ProcessDataItem(item);
					}
				}
			}
			catch (AggregateException ex)
			{
				_logger.DebugException(ex, "Failed to process data.");
				_exceptions.Add(new AggregateException(ex.Flatten().InnerExceptions
					.Where(e => !(e is OperationCanceledException))));
			}
			catch (OperationCanceledException ex)
			{
				_logger.DebugException(ex, "Failed to process data.");
			}
			catch (Exception ex)
			{
				_logger.DebugException(ex, "Failed to process data.");
				_exceptions.Add(ex);
			}
		}

		/// <summary>
		/// Progress is reported per part only after that part's upload completes. Either failure
		/// cancels the linked token, which unblocks a writer waiting in Add and stops further
		/// parts.
		/// </summary>
		private void ProcessDataItem(DataItem item)
		{
			IsValid();
			try
			{
				_upload.UploadPartAsync(_cancellationToken, item.Buffer, item.Position, item.DataSize,
						item.IsLastPart)
					.Wait(_cancellationToken);
				
				if (_progressCallback != null)
				{
					_progressCallback((ulong) item.DataSize);
				}
			}
			catch (GoogleApiException ex)
			{
				// The original GoogleApiException is only logged; callers receive the generic
				// connection message.
				_logger.DebugException(ex, "Failed to upload data {0}", item.DataSize);
				_exceptions.Add(new InvalidOperationException("Connection lost. Check your internet connection."));
				_cancellationTokenSource.Cancel();
			}
			catch (Exception ex)
			{
				_logger.DebugException(ex, "Failed to upload data {0}", item.DataSize);
				_exceptions.Add(ex);
				_cancellationTokenSource.Cancel();
			}
		}

		/// <summary>
		/// Checks run in order: disposed first, then collected errors, then cancellation, so a
		/// recorded error is thrown before a bare cancellation.
		/// </summary>
		private void IsValid()
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(GetType().FullName);
			}
			if (_exceptions.Any<Exception>())
			{
				throw new AggregateException(_exceptions);
			}
			_cancellationToken.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// A fixed buffer plus the stream offset where it starts. Write does no bounds checking, so
		/// the caller keeps DataSize plus count within the buffer.
		/// </summary>
		private class DataItem
		{
			public DataItem(int bufferSize, long position, bool isLastPart = false)
			{
				IsLastPart = isLastPart;
				Position = position;
				Buffer = new byte[bufferSize];
				DataSize = 0;
				_dataLock = new object();
			}

			public void Write(byte[] buffer, int offset, int count)
			{
				lock (_dataLock)
				{
					Array.Copy(buffer, offset, Buffer, DataSize, count);
					DataSize += count;
				}
			}

			public bool IsLastPart { get; set; }

			public long Position { get; private set; }

			public int DataSize { get; private set; }

			public byte[] Buffer { get; set; }

			private readonly object _dataLock;
		}
	}
}
