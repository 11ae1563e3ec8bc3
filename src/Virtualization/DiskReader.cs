/*
 * Reads chosen sectors of a disk on a background task and hands each chunk to a blocking
 * collection as a write command. StartReading launches ReadTask. ReadTask walks the bitmap's
 * extents, passing maxSectorsPerRead, reads each one into a buffer from the allocator and queues
 * it with its byte position. After a command is added, the consumer owns the buffer; until then,
 * any failure disposes it here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization
{
    public class DiskReader : IDiskReader
    {
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public DiskReader()
        {

        }

        public Task StartReading(IBufferAllocator<byte> bufferAllocator, IDisk disk, IDiskMetadata diskMetadata, IBitmap sectorsToRead, ulong maxSectorsPerRead, CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> destinationCollection)
        {
            return Task.Factory.StartNew(() =>
                {
                    ReadTask(bufferAllocator, disk, diskMetadata, sectorsToRead, maxSectorsPerRead, cancellationToken, destinationCollection);
                }, cancellationToken);
        }


        private static void ReadTask(IBufferAllocator<byte> bufferAllocator, IDisk disk, IDiskMetadata diskMetadata, IBitmap sectorsToRead, ulong maxSectorsPerRead, CancellationToken cancellationToken,
                                     BlockingCollection<DiskWriteCommand> destinationCollection)
        {
            ulong bytesPerSector = diskMetadata.BytesPerSector;
            foreach (var sectorExtent in sectorsToRead.EnumerateExtents(maxSectorsPerRead) )
            {
                // Cancellation is checked before each buffer is taken, so a cancelled read stops
                // without holding a new buffer.
                cancellationToken.ThrowIfCancellationRequested();

                var buffer = bufferAllocator.Get();
                try
                {
                    // Sector numbers become bytes. An extent at sector 100 with length 8 on
                    // 512-byte sectors reads 4096 bytes from byte 51200. Wait blocks until the
                    // buffer is filled, so only complete data is queued.
                    disk.StartRead(buffer, 0, sectorExtent.Index * bytesPerSector, sectorExtent.Length * bytesPerSector, null).Wait();

                    var newWrite = new DiskWriteCommand
                        {
                            DiskNumber = diskMetadata.Number,
                            ByteOffset = sectorExtent.Index *bytesPerSector,
                            ByteLength = sectorExtent.Length * bytesPerSector,
                            Buffer = buffer
                        };

                    _logger.Trace("Read 0x{0:x} clusters at cluster offset 0x{1:x}, will write to disk{2} at byte offset 0x{3:x}, byte length 0x{4:x}", sectorExtent.Length, sectorExtent.Index, newWrite.DiskNumber, newWrite.ByteOffset , newWrite.ByteLength  );       

                    // A timeout of -1 waits without limit while a bounded collection is full;
                    // cancellation ends the wait with an exception.
                    destinationCollection.TryAdd(newWrite, -1, cancellationToken);
                }
                catch
                {
                    // The buffer never reached the collection, so it is released here before the
                    // exception continues.
                    buffer.Dispose();
                    throw;
                }
            }
        }
    }
}
