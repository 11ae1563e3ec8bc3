using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Raw reading of a volume device; offsets and lengths in bytes. Disposing closes the volume.
    /// </summary>
    public interface IVolumeRawReader : IDisposable
    {
        Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetIntoBuffer, ulong offset, ulong length, object state);
    }
}
