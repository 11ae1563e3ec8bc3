/*
 * Contract for raw volume reads. StartRead returns a Task of NativeIOOp and places the data at
 * offsetInBuffer in the caller's IBuffer. Sizes are in bytes, but BadClusters and
 * GetAllocatedClusters count clusters of BytesPerCluster bytes.
 */
using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A volume opened for raw reading; offsets and lengths are in bytes, bitmaps in clusters.
    /// </summary>
    public interface IVolume : IDisposable
    {
        bool IsShadowCopyVolume { get; }

        IBitmap BadClusters { get; }

        ulong BytesPerCluster { get; }

        ulong TotalClusters { get; }

        ulong PartitionSize { get; }

        /// <summary>
        /// Settable, so the underlying reader can be swapped after the volume is opened.
        /// </summary>
        INativeIOReader Reader { get; set; }

        IBitmap GetAllocatedClusters();

        /// <summary>
        /// Takes bytes while BadClusters counts clusters: with 4096-byte clusters, offset 8192 and
        /// length 4096 cover only cluster 2.
        /// </summary>
        bool ContainsBadClusters(ulong offset, ulong length);

        Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length, object state = null);

        void CloseForReading();

        /// <summary>
        /// Reports whether CloseForReading has been called.
        /// </summary>
        bool IsClosedForReading();
    }
}
