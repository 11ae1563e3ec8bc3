/*
 * Exposes an Azure page blob as a seekable Stream whose logical length is tracked separately from
 * the blob's capacity. Capacity is read from the service on demand and kept in 512-byte multiples.
 * Each read opens a fresh blob read stream at Position. Each write is cut into page-aligned chunks
 * of at most 4 MB: capacity is grown first, existing bytes around the data are read back and
 * merged in, and every chunk is sent with WritePagesAsync, with all chunks awaited before Write
 * returns. Dispose trims the capacity down to the rounded logical length and nulls the blob, so
 * CanRead, CanSeek and CanWrite then return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob
{
    public sealed class WindowsAzureCloudPageBlobStream : Stream
    {
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes, the largest chunk Write hands to one WritePagesAsync
        /// call; the factory passes the same value to the VHD merger.
        /// </summary>
        public const int MaxPageWriteCapacity = 4 * (1024 * 1024);
        /// <summary>
        /// Page size that every capacity and write offset is aligned to; RoundUpToPageBlobSize's
        /// bit mask only works because this is a power of two.
        /// </summary>
        private const Int32 PageBlobPageAdjustmentSize = 512 * 1; /* Page blob requirement */
        private CloudPageBlob _pageBlob;
        /// <summary>
        /// Logical length reported by Length, which may be smaller than the blob's capacity until
        /// Dispose trims it.
        /// </summary>
        private long _streamLength;

        public WindowsAzureCloudPageBlobStream(CloudPageBlob pageBlob)
            : this(pageBlob, PageBlobPageAdjustmentSize)
        {
        }

        /// <summary>
        /// The one-argument overload passes 512, so a blob that does not exist yet is created with
        /// a single page.
        /// </summary>
        public WindowsAzureCloudPageBlobStream(CloudPageBlob pageBlob, long initialCapacity)
        {
            _pageBlob = pageBlob;
            Position = 0;
            if (_pageBlob.Exists())
            {
                // An existing blob counts as full, so its whole capacity is readable and Seek can
                // reach its end.
                _streamLength = GetCurrentCapacity();
            }
            else
            {
                // The new blob gets capacity rounded up to a page, e.g. 1000 becomes 1024, while
                // the logical length stays 0.
                _pageBlob.Create(RoundUpToPageBlobSize(initialCapacity));
                _streamLength = 0;
            }
        }

        public override bool CanRead => _pageBlob != null;

        public override bool CanSeek => _pageBlob != null;

        public override bool CanWrite => _pageBlob != null;

        public override long Length => _streamLength;

        /// <summary>
        /// Plain stored value with no checks; Read clamps to Length and Write grows the blob to
        /// reach it.
        /// </summary>
        public override long Position { get; set; }

        public override void Flush()
        {
        }

        /// <summary>
        /// Any target beyond Length throws InvalidOperationException and leaves Position unchanged;
        /// the new Position is returned.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                {
                    if (offset > Length)
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.OffsetOutOfRange, Length, offset));
                    }
                    Position = offset;
                    break;
                }

                case SeekOrigin.Current:
                {
                    if (Position + offset > Length)
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.OffsetOutOfRange, Length, Position + offset));
                    }
                    Position = Position + offset;
                    break;
                }

                case SeekOrigin.End:
                {
                    // Length + offset exceeds Length only when offset is positive, so from End
                    // only zero or negative offsets pass: Length 1024 with offset -24 gives 1000.
                    if (Length + offset > Length)
                    {
                        throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.OffsetOutOfRange, Length, Length + offset));
                    }
                    Position = Length + offset;
                    break;
                }

                default:
                {
                    throw new InvalidOperationException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.SeekOperationNotSupported, origin));
                }
            }
            return Position;
        }

        /// <summary>
        /// The requested length is rounded up to a page, so SetLength(1000) makes Length 1024.
        /// </summary>
        public override void SetLength(long value)
        {
            var roundedUpValue = RoundUpToPageBlobSize(value);
            if (roundedUpValue == Length)
            {
                return;
            }

            // Resizing page blobs is one-way. Can only resize upwards
            var currentCapacity = GetCurrentCapacity();
            // The blob only grows here; a smaller value just lowers the logical length, and the
            // blob is shrunk later in Dispose.
            if (roundedUpValue > currentCapacity)
            {
                Resize(roundedUpValue);
            }

            _streamLength = roundedUpValue;
            if (Position > roundedUpValue)
            {
                Position = roundedUpValue;
            }
        }

        /// <summary>
        /// The count is clamped to the bytes between Position and Length, e.g. Length 1024,
        /// Position 1000, count 100 reads 24; at or past the end it reads 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            return ReadPages(buffer, offset, (int)Math.Min(count, Math.Max(0L, Length - Position)));
        }

        /// <summary>
        /// Unlike Read, this does not clamp to Length, so Write uses it to fetch stored bytes past
        /// the logical end within capacity; one call may return fewer bytes than asked.
        /// </summary>
        private int ReadPages(byte[] buffer, int offset, int count)
        {
            try
            {
                using (var blobStream = _pageBlob.OpenRead())
                {
                    blobStream.Seek(Position, SeekOrigin.Begin);
                    int numberOfBytesRead = blobStream.Read(buffer, offset, count);
                    Position = Position + numberOfBytesRead;
                    return numberOfBytesRead;
                }
            }
            catch (StorageException exception)
            {
                throw WindowsAzureStorageExceptionHelper.CreateWindowsAzureStorageException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.AzureFailedToReadPageBlob, _pageBlob.Name, _pageBlob.Container.Name), exception);
            }
        }

        /// <summary>
        /// Each pass consumes at most 4 MB of the caller's data. Example: 50 bytes at Position 100
        /// grows a 512-byte blob to 1024, writes one 512-byte page at 0 made of 100 old bytes, the
        /// 50 new bytes and 362 old bytes, and leaves Position at 150.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                int position = 0;
                int amountLeftToCopy = count;

                // Realize that in certain scenarios this will essentially be 2 calls. One set of calls will be for padding a full 512 byte
                // buffer to account for page blob requirements and one set will be for blocks > 4MB. That said, to reduce allocations I am okay with this
                var tasks = new List<Task>();
                while (amountLeftToCopy > 0)
                {
                    // Number of bytes requested to write that we would actually write should be padded in cases where it is 
                    // less <= 512
                    var numberOfBytesToWrite = RoundUpToPageBlobSize(amountLeftToCopy);

                    // See if we must extend first then write
                    long currentCapacity = GetCurrentCapacity();
                    long additionalCapacityNeededToCompleteWrite = Position + numberOfBytesToWrite - currentCapacity;
                    if (additionalCapacityNeededToCompleteWrite > 0)
                    {
                        // Capacity must be grown before the read-backs below, or they would run
                        // past the blob's end and fail the size check.
                        Resize(currentCapacity + additionalCapacityNeededToCompleteWrite);
                    }

                    // Calculate the number of bytes to write to storage. This will definitely be <= 4MB 
                    // to comply with the maximum capacity of WritePages
                    int numberOfBytesToWriteToStorage = Math.Min((int)numberOfBytesToWrite, MaxPageWriteCapacity);
                    var tempBuffer = new byte[numberOfBytesToWriteToStorage];

                    // For a final piece that is not a page multiple, the bytes already stored are
                    // read first, so the padding rewrites existing content instead of overwriting
                    // it.
                    if (amountLeftToCopy < numberOfBytesToWrite && amountLeftToCopy < MaxPageWriteCapacity)
                    {
                        // It is less than 512 so we should read the amount that we have left to write and pad the buffer
                        var initialPosition = Position;
                        var numberOfBytesRead = ReadPages(tempBuffer, 0, tempBuffer.Length);
                        if (numberOfBytesRead != tempBuffer.Length)
                        {
                            throw new InvalidOperationException(
                                SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.ReadWriteMissmatch, numberOfBytesRead, tempBuffer.Length));
                        }

                        // ReadPages advanced Position, so it is put back before the data is
                        // placed.
                        Position = initialPosition;
                        Array.Copy(buffer, offset + position, tempBuffer, 0, amountLeftToCopy);
                    }
                    else
                    {
                        Array.Copy(buffer, offset + position, tempBuffer, 0, numberOfBytesToWriteToStorage);
                    }

                    // Writes must be (at least in this call) page aligned. So capture the previous page start boundary
                    var prevPageRangeStart = Position / PageBlobPageAdjustmentSize * PageBlobPageAdjustmentSize;
                    var rangeDelta = Position - prevPageRangeStart;
                    if (rangeDelta != 0)
                    {
                        Position = prevPageRangeStart;
                        var previousBytes = new byte[rangeDelta];
                        int bytesRead = ReadPages(previousBytes, 0, (int)rangeDelta);
                        if (bytesRead != rangeDelta)
                        {
                            throw new InvalidOperationException(
                                SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.ReadWriteMissmatch, bytesRead, rangeDelta));
                        }

                        Position = prevPageRangeStart;
                        var newBufferToWrite = new byte[tempBuffer.Length];
                        Array.Copy(previousBytes, 0, newBufferToWrite, 0, previousBytes.Length);
                        // The chunk keeps its length, so its last rangeDelta bytes are dropped
                        // here and are written in the next pass, because the step below counts
                        // them as not yet consumed.
                        Array.Copy(tempBuffer, 0L, newBufferToWrite, 0L + previousBytes.Length, tempBuffer.Length - rangeDelta);
                        tempBuffer = newBufferToWrite;
                    }

                    // The stream covers exactly the chunk bytes and is disposed by the
                    // continuation once the write task ends.
                    MemoryStream memoryStream = new MemoryStream(tempBuffer, 0, numberOfBytesToWriteToStorage, writable: false, publiclyVisible: false);
                    var task = _pageBlob.WritePagesAsync(memoryStream, Position, null);
                    task.ContinueWith(_ =>
                    {
                        // We are finished, dispose of the memory stream to be nice to the system. Even if I don't. 
                        // The GC should take care of this for me eventually anyhow
                        memoryStream.Dispose();
                    });

                    task.IgnoreExceptions();
                    tasks.Add(task);

                    // Moves back to where the caller's data began and counts only the caller's
                    // bytes that this chunk carried.
                    if (rangeDelta != 0)
                    {
                        numberOfBytesToWriteToStorage -= (int)rangeDelta;
                        Position = Position + rangeDelta;
                    }

                    // Padding bytes are not counted, so only the caller's remaining bytes advance
                    // Position and the copy offset.
                    numberOfBytesToWriteToStorage = Math.Min(numberOfBytesToWriteToStorage, amountLeftToCopy);
                    Position = Position + numberOfBytesToWriteToStorage;
                    position += numberOfBytesToWriteToStorage;
                    amountLeftToCopy -= numberOfBytesToWriteToStorage;

                    // Only adjust the length if we have exceeded the current stream length
                    if (Position > Length)
                    {
                        _streamLength = Position;
                    }
                }

                // Write returns only after every chunk has been stored; failures surface here as
                // an AggregateException.
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException exception)
            {
                // Only the first inner exception is checked; any other failure is rethrown
                // unchanged.
                var storageException = exception.InnerException as StorageException;
                if (storageException != null)
                {
                    throw WindowsAzureStorageExceptionHelper.CreateWindowsAzureStorageException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.AzureFailedToWritePageBlob, _pageBlob.Name, _pageBlob.Container.Name), storageException);
                }

                throw;
            }
        }

        /// <summary>
        /// The null check makes repeated Dispose calls do nothing after the first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_pageBlob == null)
            {
                return;
            }

            var currentStorageLength = GetCurrentCapacity();
            // Gives back the capacity past the logical end, e.g. Length 150 on a 1024-byte blob
            // resizes it to 512.
            if (Length < currentStorageLength)
            {
                Resize(Length);
            }

            // Null out the page blob so that Stream will throw from CanRead and CanWrite
            _pageBlob = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Used both to grow the blob (Write, SetLength) and to shrink it (Dispose); when
        /// shrinking, Length and Position are clamped to the new size.
        /// </summary>
        private void Resize(long value)
        {
            var roundedUpValue = RoundUpToPageBlobSize(value);
            _pageBlob.Resize(roundedUpValue);

            if (Length > roundedUpValue)
            {
                _streamLength = roundedUpValue;
            }

            if (Position > roundedUpValue)
            {
                Position = roundedUpValue;
            }
        }

        /// <summary>
        /// Each call makes a service round trip to refresh the blob's properties and returns its
        /// capacity in bytes, not the logical length.
        /// </summary>
        private long GetCurrentCapacity()
        {
            _pageBlob.FetchAttributes();
            return _pageBlob.Properties.Length;
        }

        /// <summary>
        /// Adds 511 and then clears the low nine bits: 0 stays 0, 1 and 512 give 512, 513 gives
        /// 1024.
        /// </summary>
        private static long RoundUpToPageBlobSize(long size)
        {
            return (size + PageBlobPageAdjustmentSize - 1) & ~(PageBlobPageAdjustmentSize - 1);
        }
    }
}
