/*
 * Drains write commands from a blocking collection on a background task. Each command goes to a
 * DiskWriteCommandProcessor built from the virtual disks, the target and the progress,
 * disk-replacement and failure callbacks. This is the consuming end of the queue that DiskReader
 * fills. After each write, the command's buffer is disposed whether the write succeeded or threw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization
{
    public class VirtualDiskWriter : IVirtualDiskWriter
    {
        public Task StartWriting(Dictionary<uint, IVirtualDisk> virtualDisks, VirtualDiskTarget target, CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> sourceCollection, Action<VolumeName, ulong> progressCallback, Func<IDictionary<uint, IVirtualDisk>> replaceDisksOnFailureCallback = null, Action<uint, VolumeName, Exception> failureCallback = null )
        {
            return Task.Factory.StartNew(() =>
                {
                    WriteTask(virtualDisks, target, cancellationToken, sourceCollection, progressCallback, replaceDisksOnFailureCallback, failureCallback);
                }, cancellationToken);

        }

        private static void WriteTask( IDictionary<uint, IVirtualDisk> virtualDisks, VirtualDiskTarget target, CancellationToken cancellationToken, BlockingCollection<DiskWriteCommand> sourceCollection, Action<VolumeName, ulong> progressCallback, Func<IDictionary<uint, IVirtualDisk>> replaceDisksOnFailureCallback, Action<uint, VolumeName, Exception> failureCallback = null )
        {
            // The using block disposes the processor when the loop ends normally, on cancellation
            // or on an error.
            using (var writer = new DiskWriteCommandProcessor(virtualDisks, target, progressCallback, replaceDisksOnFailureCallback, failureCallback))
            {
                // The enumeration blocks until items arrive and ends only when the collection is
                // marked complete for adding; cancellation ends it with an exception.
                foreach (var command in sourceCollection.GetConsumingEnumerable(cancellationToken))
                {
                    try
                    {
                        writer.WriteCommand(command);
                        // Checking after each write stops the loop even while commands keep
                        // arriving; the finally block still releases this command's buffer.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                    finally
                    {
                        command.Buffer.Dispose();
                    }
                }
            }
        }
    }
}
