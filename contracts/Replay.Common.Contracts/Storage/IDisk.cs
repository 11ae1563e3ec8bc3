using System;
using System.IO;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A physical disk opened for raw reading; offsets and lengths are in bytes.
    /// </summary>
    public interface IDisk : IDisposable
    {
        Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length, object state);

        void ReadAndCopy(ulong readOffset, ulong length, BinaryWriter destination);
    }
}
