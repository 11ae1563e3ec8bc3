using System;
using System.IO;
using System.Threading;
using DiscUtils;
using DiscUtils.Streams;
using DiscUtils.Vhd;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    public sealed class VhdVirtualDiskMerger : IVhdVirtualDiskMerger
    {
        private readonly int _mergeBufferCapacity;

        public VhdVirtualDiskMerger(int mergeBufferCapacity)
        {
            _mergeBufferCapacity = mergeBufferCapacity;
        }

        public void MergeSnapshotIntoBaseDisk(Stream sourceSnapshotDiskStream, Stream sourceBaseDiskStream, Stream targetBaseDiskStream, CancellationToken cancellationToken)
        {
            // Ownership.None leaves all caller streams open; the caller keeps ownership of them.
            using (var sourceBaseStream = MappedStream.FromStream(sourceBaseDiskStream, Ownership.None))
            {
                var sourceBaseDiskImageFile = new DiskImageFile(sourceBaseDiskStream);
                var disk = new DiskImageFile(sourceSnapshotDiskStream);

                // Only dynamic or differencing content can list its extents; any other layout is
                // rejected.
                using (var stream = disk.OpenContent(sourceBaseStream, Ownership.None) as DynamicStream)
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException(VirtualizationLocalization.CannotMergeAzureVhdSnapshotNotSupported);
                    }

                    // Allocate a merge buffer
                    var buffer = new byte[_mergeBufferCapacity];
                    // Only the extents the snapshot holds itself are copied, up to the base disk's
                    // virtual size.
                    foreach (var snapshotExtent in stream.LayerExtents(0, sourceBaseDiskImageFile.Information.CurrentSize))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Merge this snapshot extent into target base disk.
                        long remainingSnapshotLength = snapshotExtent.Length;
                        // A long offset lets a single extent exceed 2 GB.
                        long totalBytesRead = 0;
                        while (remainingSnapshotLength > 0)
                        {
                            // Check for cancellation
                            cancellationToken.ThrowIfCancellationRequested();

                            // Read as much data as we can into our temporary buffer)
                            var desiredReadLength = (int)Math.Min(remainingSnapshotLength, _mergeBufferCapacity);
                            // Seeking before each read keeps the position right even when a read
                            // returns fewer bytes than asked for.
                            stream.Seek(snapshotExtent.Start + totalBytesRead, SeekOrigin.Begin);
                            // A read returning zero leaves the remaining length unchanged, so the
                            // loop would not end.
                            var actualRead = stream.Read(buffer, 0, desiredReadLength);

                            // Seek to the target position and write all the snapshot data into the target base disk.
                            targetBaseDiskStream.Seek(snapshotExtent.Start + totalBytesRead, SeekOrigin.Begin);
                            targetBaseDiskStream.Write(buffer, 0, actualRead);

                            // Update position/length trackers for our current snapshot extent.
                            remainingSnapshotLength -= actualRead;
                            totalBytesRead += actualRead;
                        }
                    }
                }
            }
        }
    }
}
