/*
 * Merges a snapshot disk stream into a base disk stream, writing the merged result to a separate
 * target stream and taking a cancellation token.
 */
using System.IO;
using System.Threading;

namespace Replay.Common.Implementation.Virtualization.Vhd
{
    /// <summary>
    /// OWNERSHIP: Transient; do not keep references/own.
    /// </summary>
    public interface IVhdVirtualDiskMerger
    {
        void MergeSnapshotIntoBaseDisk(
            Stream sourceSnapshotDiskStream,
            Stream sourceBaseDiskStream,
            Stream targetBaseDiskStream,
            CancellationToken cancellationToken);
    }
}
