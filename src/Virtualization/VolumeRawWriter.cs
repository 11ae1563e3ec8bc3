/*
 * Exposes raw writes to a volume by forwarding them to a native writer it owns, in the same way
 * VolumeRawReader handles reads.
 */
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Replay.Common.Implementation.Virtualization
{
    public sealed class VolumeRawWriter : IVolumeRawWriter
    {
        private readonly INativeIOWriter _nativeIOWriter;

        /// <summary>
        /// Set on the first Dispose so the native writer is disposed only once.
        /// </summary>
        private bool _disposed;

        public VolumeRawWriter(INativeIOWriter nativeIOWriter)
        {
            _nativeIOWriter = nativeIOWriter;
        }

        /// <summary>
        /// Releases all resources used by this <see cref="VolumeRawWriter"/>
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _nativeIOWriter.Dispose();
                _disposed = true;
            }
        }

        #region IVolumeRawWriter

        public Task<NativeIOOp> StartWrite(IBuffer<byte> buffer, uint offsetIntoBuffer, ulong offset, ulong length, object state)
        {
            // Nothing is validated here; buffer offset, volume offset and length go to the native
            // writer as given, and its task is returned.
            return _nativeIOWriter.StartWrite(buffer, offsetIntoBuffer, offset, length, state);
        }
        #endregion
    }
}
