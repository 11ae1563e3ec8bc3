using System;
using Replay.Common.VddkApi.Contracts;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// An open disk of the library by its raw handle; disposing closes it once.
    /// </summary>
    public class VddkDiskHandle : IVddkDiskHandle
    {
        private readonly Action<IntPtr> _close;
        private bool _disposed;

        public VddkDiskHandle(string path, IntPtr rawHandle, Action<IntPtr> close)
        {
            Path = path;
            RawHandle = rawHandle;
            _close = close;
        }

        public string Path { get; }

        public IntPtr RawHandle { get; }

        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                _close(RawHandle);
            }
        }
    }
}
