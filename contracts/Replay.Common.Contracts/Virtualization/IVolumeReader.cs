using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Reads the set 8 KiB blocks of a source volume and queues them as write commands at the disk
    /// offsets the volume's clusters map to.
    /// </summary>
    public interface IVolumeReader
    {
        Task StartReading(IBufferAllocator<byte> bufferAllocator, IVolume volume, IVolumeMetadata volumeMetadata, IBitmap blocksToRead,
            ulong maxBlocksPerRead, CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> destinationCollection);
    }
}
