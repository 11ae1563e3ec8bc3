using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// Raw reading of an opened file, disk or volume; offsets and lengths are in bytes and, for an
    /// unbuffered handle, whole sectors. Disposing closes the handle.
    /// </summary>
    public interface INativeIOReader : IDisposable
    {
        IFileHandle FileHandle { get; }

        /// <summary>Reads length bytes at readOffset into buffer from offsetInBuffer on.</summary>
        Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length, object state = null);

        /// <summary>The clusters the file system of an opened volume marks bad.</summary>
        IEnumerable<ClusterExtent> GetBadClusters();

        /// <summary>The clusters of the volume that an opened file occupies, in file order.</summary>
        IEnumerable<ClusterExtent> GetExtents();
    }
}
