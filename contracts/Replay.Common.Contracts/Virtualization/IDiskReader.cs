using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Reads the set sectors of a source disk and queues them as write commands.
    /// </summary>
    public interface IDiskReader
    {
        Task StartReading(IBufferAllocator<byte> bufferAllocator, IDisk disk, IDiskMetadata diskMetadata, IBitmap sectorsToRead,
            ulong maxSectorsPerRead, CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> destinationCollection);
    }
}
