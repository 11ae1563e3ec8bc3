using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Writes queued write commands to the virtual disks, keyed by source disk number.
    /// </summary>
    public interface IVirtualDiskWriter
    {
        Task StartWriting(Dictionary<uint, IVirtualDisk> virtualDisks, VirtualDiskTarget target, CancellationToken cancellationToken,
            BlockingCollection<DiskWriteCommand> sourceCollection, Action<VolumeName, ulong> progressCallback,
            Func<IDictionary<uint, IVirtualDisk>> replaceDisksOnFailureCallback = null, Action<uint, VolumeName, Exception> failureCallback = null);
    }
}
