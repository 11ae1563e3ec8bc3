using Replay.Common.VddkApi.Contracts;
using Replay.Common.Contracts.Virtualization;
using System;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// VDDK-based implementation of a Virtual Disk Volume.
    /// </summary>
    public sealed class VmdkVirtualDiskVolume : IVirtualDiskVolume
    {
        /// <summary>
        /// Set to null on dispose; the members that use it throw after that.
        /// </summary>
        IVddkVolumeHandle _volumeHandle;

        /// <see cref="IVirtualDiskVolume.Ordinal"/>
        public uint Ordinal { get; private set; }

        /// <see cref="IVirtualDiskVolume.IsMounted"/>
        public bool IsMounted { get { return _volumeHandle.IsMounted; } }

        /// <see cref="IVirtualDiskVolume.MountPoint"/>
        public string MountPoint { get { return _volumeHandle.MountPoint; } }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ordinal">Ordinal of the volume in the disk.</param>
        /// <param name="volumeHandle">VDDK API handle for the volume.</param>
        public VmdkVirtualDiskVolume(uint ordinal, IVddkVolumeHandle volumeHandle)
        {
            // Zero-based position of this volume within its disk set.
            Ordinal = ordinal;
            _volumeHandle = volumeHandle;
        }

        /// <see cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            if (_volumeHandle != null)
            {
                _volumeHandle.Dispose();
                _volumeHandle = null;
            }
        }

        /// <see cref="IVirtualDiskVolume.Mount"/>
        public void Mount(bool readOnly)
        {
            _volumeHandle.Mount(readOnly);
        }

        /// <see cref="IVirtualDiskVolume.Dismount"/>
        public void Dismount(bool forceDismount)
        {
            _volumeHandle.Dismount(forceDismount);
        }
    }
}
