/*
 * Exposes raw reads from a volume by forwarding them to a native reader, which this object takes
 * ownership of and disposes once.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Replay.Common.Implementation.Virtualization
{
    public sealed class VolumeRawReader : IVolumeRawReader
    {
        private readonly INativeIOReader _nativeIOReader;
        /// <summary>
        /// Set on the first Dispose so the native reader is disposed only once; later calls do
        /// nothing.
        /// </summary>
        private bool _disposed;

        public VolumeRawReader(INativeIOReader nativeIOReader)
        {
            _nativeIOReader = nativeIOReader;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="VolumeRawReader"/>
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _nativeIOReader.Dispose();
                _disposed = true;
            }
        }

        #region IVolumeRawReader

        public Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetIntoBuffer, ulong offset, ulong length, object state)
        {
            // Buffer offset, volume offset and length go through unchanged, and the native
            // reader's own task is returned.
            return _nativeIOReader.StartRead(buffer, offsetIntoBuffer, offset, length, state);
        }
        #endregion
    }
}
