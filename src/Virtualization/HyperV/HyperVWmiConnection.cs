/*
 * Holds a WMI accessor and a Hyper-V version, connecting the accessor during construction and
 * exposing both as read-only properties. Disposal drops the accessor reference once, after which
 * Wmi returns null.
 */
using System;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVWmiConnection : IHyperVWmiConnection
    {
        private IWmi _wmi;
        private HyperVVersion _version;
        bool _disposed;

        public HyperVWmiConnection(IWmi wmi, HyperVVersion hyperVVersion)
        {
            _wmi = wmi;
            _version = hyperVVersion;
            var connect = _wmi.Connect();
            // Debug.Assert is compiled only into debug builds, so release builds do not check
            // Connect's result.
            System.Diagnostics.Debug.Assert(connect, "Wmi.Connect should always return true");
        }

        public IWmi Wmi
        {
            get { return _wmi; }
        }

        public HyperVVersion Version
        {
            get { return _version; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    // WMI is released here without being disposed.
                    _wmi = null;
                    _disposed = true;
                }
            }
        }
    }
}
