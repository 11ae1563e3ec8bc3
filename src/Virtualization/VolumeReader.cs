/*
 * Reads selected regions of a volume on a background task and turns them into per-disk write
 * commands for a consumer. Each extent the bitmap yields is widened to whole clusters and read in
 * one call into a pooled buffer. It is then split by the volume's logical-to-physical mapping.
 * Each piece is copied into its own pooled buffer and queued as a DiskWriteCommand on the blocking
 * collection.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization
{
    /// <summary>
    ///     Class for separating the reading from applicators so that we can reads at proper offsets and sizes even if the applicators 
    ///     are not handling unaligned writes.
    /// </summary>
    public class VolumeReader : IVolumeReader
    {
        /// <summary>
        /// Unit of the blocksToRead bitmap: block indexes and lengths are multiplied by this to get
        /// byte offsets on the volume.
        /// </summary>
        private const ulong BitmapBlockSizeInBytes = 8192;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        public Task StartReading(IBufferAllocator<byte> bufferAllocator, IVolume volume, IVolumeMetadata volumeMetadata, IBitmap blocksToRead,
                                            ulong maxBlocksPerRead, CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> destinationCollection)
        {
            // Passing the token to StartNew means a token already cancelled before the task starts
            // yields a cancelled task without running ReadTask.
            return Task.Factory.StartNew(
                    () => ReadTask(bufferAllocator, volume, volumeMetadata, blocksToRead, maxBlocksPerRead,
                            cancellationToken, destinationCollection),
                    cancellationToken);
        }

        /// <summary>
        ///     Reads the requested blocks and feeds the resulting write commands to the destination collection.
        /// </summary>
        /// <param name="cancellationToken">can be used to cancel the read operation</param>
        private static void ReadTask(IBufferAllocator<byte> bufferAllocator, IVolume volume, IVolumeMetadata volumeMetadata, IBitmap blocksToRead, ulong maxBlocksPerRead,
                                CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> destinationCollection)
        {
            //
            // Get the exact extent to read first. 
            //
            // Volume reads can be up to one allocation unit bigger than the extent given to the volume reader. 
            // The added memory for the buffer should be taken into account.
            //
            var tuningBufferLength = (volumeMetadata.AllocationUnitSize*2)/BitmapBlockSizeInBytes;

            // Keep looping until blocks pending to apply and applier isn't cancelled.
            foreach (var blockExtent in blocksToRead.GetExtents(maxBlocksPerRead - tuningBufferLength))
            {
                // Extents arrive shortened by two clusters' worth of blocks (16 blocks with 64 KiB
                // clusters), the room that rounding out to cluster edges below can add.
                var buffer = bufferAllocator.Get();

                // The finally releases the read buffer after each extent whether or not the read
                // and queueing succeed; queued commands carry their own copies.
                try
                {
                    //
                    // Volume.Read will read an entire cluster always. 
                    // It is very important to align the reads to cluster boundaries and round the length up to cluster boundaries 
                    // then read. We can convert the result back to block siezs afterwards.
                    //
                    var clusterExtent = BlockExtentToClusterExtent(blockExtent, volumeMetadata);
                    // Converting back gives the block range actually read: block extent {3,2} with
                    // 64 KiB clusters becomes cluster extent {0,1}, then blocks {0,8}, a
                    // 65536-byte read from byte 0.
                    var blockExtentAfterRounding = ClusterExtentToBlockExtent(clusterExtent, volumeMetadata);
                    var byteLengthToRead = GetByteLengthToRead(blockExtentAfterRounding, volumeMetadata);

                    // Wait till finish. Since we do this one at a time this is ok.
                    volume.StartRead(buffer, 0, blockExtentAfterRounding.Index*BitmapBlockSizeInBytes, byteLengthToRead).Wait();

                    // Break into chunks as sectors
                    foreach (var diskExtent in volumeMetadata.TranslateLogicalRangeToPhysical(clusterExtent.Index, clusterExtent.Length))
                    {

                        // Each physical piece gets its own buffer; once it is added to the
                        // collection the consumer owns it, and this method disposes it only when
                        // adding fails.
                        var sectorBuffer = bufferAllocator.Get();

                        try
                        {
                            // Offset of this piece inside the read buffer, counted from the
                            // cluster extent's start: with 4096-byte clusters, a piece at logical
                            // cluster 7 in an extent starting at cluster 6 begins 4096 bytes in.
                            var byteOffsetInBuffer = (diskExtent.LogicalClusterOffset - clusterExtent.Index) * volumeMetadata.AllocationUnitSize;
                            buffer.CopyTo((uint) (byteLengthToRead - byteOffsetInBuffer),  (uint) byteOffsetInBuffer, sectorBuffer);

                            // Write length is the piece's cluster count times cluster size,
                            // clipped so the last cluster does not run past the partition's raw
                            // size.
                            var byteLengthToWrite = GetByteLengthToWrite(diskExtent, volumeMetadata);
                            // First throws if the metadata lists no disk with this number; the
                            // physical sector offset is turned into bytes with that disk's own
                            // sector size.
                            var bytesPerSector = volumeMetadata.Disks.First(d => d.Number == diskExtent.DiskNumber).BytesPerSector;

                            var diskWriteCommand = new DiskWriteCommand
                            {
                                DiskNumber = diskExtent.DiskNumber,
                                ByteOffset = diskExtent.PhysicalSectorOffset * bytesPerSector,
                                ByteLength = byteLengthToWrite,
                                Buffer = sectorBuffer,
                                FromVolume = volumeMetadata.Name
                            };

                            _logger.Trace("Request for 0x{0:x} blocks at block offset 0x{1:x} is actually read 0x{2:x} blocks at block offset 0x{3:x}, will write to disk{4} at sector offset 0x{5:x}, sector length 0x{6:x}",
                                                blockExtent.Length, blockExtent.Index,
                                                blockExtentAfterRounding.Length, blockExtentAfterRounding.Index,
                                                diskWriteCommand.DiskNumber, diskWriteCommand.ByteOffset, diskWriteCommand.ByteLength);

                            try
                            {
                                // With an infinite timeout this blocks until the consumer makes
                                // room; cancellation throws OperationCanceledException, which the
                                // outer catch handles.
                                destinationCollection.TryAdd(diskWriteCommand, Timeout.Infinite, cancellationToken);
                            }
                            catch (InvalidOperationException)
                            {
                                // Thrown once the collection no longer accepts items; the unqueued
                                // buffer is released, and the break leaves only this extent's
                                // mapping loop, so the next extent is still read.
                                sectorBuffer.Dispose();
                                break;
                            }
                        }
                        catch
                        {
                            // Any other failure, including cancellation, releases this piece's
                            // buffer before rethrowing so the unqueued buffer is not left
                            // allocated.
                            sectorBuffer.Dispose();
                            throw;
                        }
                    }
                }
                finally
                {
                    buffer.Dispose();
                }
            }
        }

        /// <summary>
        /// Maps a block range to the clusters covering it: the start byte rounds down and the last
        /// byte rounds up to whole clusters, so the result covers every requested block.
        /// </summary>
        private static IndexLengthPair BlockExtentToClusterExtent(IndexLengthPair blockExtent, IVolumeMetadata volumeMetadata)
        {
            var startByte = blockExtent.Index*BitmapBlockSizeInBytes;
            var endByte = startByte + blockExtent.Length*BitmapBlockSizeInBytes - 1;

            var startCluster = startByte/volumeMetadata.AllocationUnitSize;
            var endCluster = endByte/volumeMetadata.AllocationUnitSize;

            return new IndexLengthPair
            {
                Index = startCluster,
                Length = endCluster - startCluster + 1
            };
        }

        /// <summary>
        /// Inverse mapping that reports the widened range in blocks; whole clusters become whole
        /// blocks when the cluster size is a multiple of 8192.
        /// </summary>
        private static IndexLengthPair ClusterExtentToBlockExtent(IndexLengthPair clusterExtent, IVolumeMetadata volumeMetadata)
        {
            var startByte = clusterExtent.Index* volumeMetadata.AllocationUnitSize;
            var endByte = startByte + clusterExtent.Length*volumeMetadata.AllocationUnitSize - 1;

            var startBlock = startByte/BitmapBlockSizeInBytes;
            var endBlock = endByte/BitmapBlockSizeInBytes;

            return new IndexLengthPair
            {
                Index = startBlock,
                Length = endBlock - startBlock + 1
            };
        }

        /// <summary>
        /// Example: with a raw size of 100000 bytes, extent {8,8} starts at 65536 and asks for
        /// 65536 bytes, which is cut to 34464 so the read ends exactly at the partition's end.
        /// </summary>
        private static ulong GetByteLengthToRead(IndexLengthPair extentToRead, IVolumeMetadata volumeMetadata)
        {
            var startOffset = extentToRead.Index * BitmapBlockSizeInBytes;
            var byteLengthToRead = extentToRead.Length * BitmapBlockSizeInBytes;
            if (startOffset + byteLengthToRead > volumeMetadata.RawPartitionTotalSize)
            {
                _logger.Trace("Attempting to read 0x{0:x} bytes at 0x{1:x} that exceeds volume image capacity "
                                + " 0x{2:x}. Round read length up to acceptable size.", 
                                byteLengthToRead, startOffset,
                                volumeMetadata.RawPartitionTotalSize);
                byteLengthToRead = volumeMetadata.RawPartitionTotalSize - startOffset;
            }
            return byteLengthToRead;
        }

        /// <summary>
        /// Same clipping as for reads, but in cluster units taken from the mapping rather than
        /// bitmap blocks.
        /// </summary>
        private static ulong GetByteLengthToWrite(LogicalToPhysicalMapping diskExtent, IVolumeMetadata volumeMetadata)
        {
            var startOffset = diskExtent.LogicalClusterOffset * volumeMetadata.AllocationUnitSize;
            var byteLengthToWrite = diskExtent.LogicalClusterLength * volumeMetadata.AllocationUnitSize;
            if ((startOffset + byteLengthToWrite) > volumeMetadata.RawPartitionTotalSize)
            {
                _logger.Trace("Attempting to write {0} bytes at {1} that exceeds volume image capacity "
                                + "{2}. Round write length up to acceptable size.", 
                                byteLengthToWrite, startOffset,
                                volumeMetadata.RawPartitionTotalSize);
                byteLengthToWrite = volumeMetadata.RawPartitionTotalSize - startOffset;
            }
            return byteLengthToWrite;
        }
    }
}
