using System;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.VddkApi.Implementation
{
    /// <summary>
    /// A connection of the disk library by its raw handle. Disposing runs the disconnect once and,
    /// for a connection made with ConnectEx, the cleanup of what the connection left behind.
    /// </summary>
    public class VddkConnection : IVddkConnection
    {
        private readonly Action<IntPtr> _disconnect;
        private readonly Action<bool> _cleanup;
        private readonly bool _cleanupOnDispose;
        private readonly ConnectParameters _connectParameters;
        private bool _disposed;

        public VddkConnection(ConnectParameters connectParameters, IntPtr rawHandle, IVddkApi vddkApi, bool cleanupOnDispose,
            Action<IntPtr> disconnect, Action<bool> cleanup)
        {
            _connectParameters = connectParameters;
            RawHandle = rawHandle;
            VddkApi = vddkApi;
            _cleanupOnDispose = cleanupOnDispose;
            _disconnect = disconnect;
            _cleanup = cleanup;
        }

        public IntPtr RawHandle { get; }

        public IVddkApi VddkApi { get; }

        public bool IsLocal => string.IsNullOrEmpty(_connectParameters.ServerName);

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _disconnect(RawHandle);
            if (_cleanupOnDispose)
            {
                _cleanup(false);
            }
        }

        public override string ToString()
        {
            return RawHandle.ToString();
        }
    }
}
