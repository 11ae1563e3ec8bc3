/*
 * Opens a group of VDDK disk handles as one disk set and hands out its volumes. The constructor
 * takes the handle from each VmdkVirtualDisk and opens the set. Volume handles are requested from
 * the API only on the first GetVolumes call. Dispose closes the volume handles before the set
 * handle.
 */
using Replay.Common.VddkApi.Contracts;
using Replay.Common.Contracts.Virtualization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
    /// <summary>
    /// VDDK-based implementation of a disk set.
    /// </summary>
    public sealed class VmdkVirtualDiskSet : IVirtualDiskSet
    {
        readonly IVddkApi _vddkApi;
        readonly IEnumerable<IVirtualDisk> _virtualDisks;

        IVddkDiskSetHandle _diskSetHandle;
        Lazy<IVddkVolumeHandlesCollection> _volumeHandles;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="vddkApi">VDDK-based API.</param>
        /// <param name="virtualDisks">Virtual tdisks we are wrapping.</param>
        /// <param name="openReadOnly">If true, opens the disk set in read-only mode.</param>
        public VmdkVirtualDiskSet(IVddkApi vddkApi, IEnumerable<IVirtualDisk> virtualDisks, bool openReadOnly)
        {
            _vddkApi = vddkApi;
            _virtualDisks = virtualDisks;

            try
            {
                // Select is deferred, so the cast runs inside ToList below; any disk that is not a
                // VmdkVirtualDisk throws InvalidCastException within the try.
                var handles = _virtualDisks.Select(disk => ((VmdkVirtualDisk)disk).Handle);
                _diskSetHandle = _vddkApi.OpenDiskSet(handles.ToList(), openReadOnly);
                _volumeHandles = new Lazy<IVddkVolumeHandlesCollection>(GetVolumeHandles);
            }
            catch
            {
                // Dispose checks each field for null, so it can clean up whatever was opened
                // before the failure.
                Dispose();
                throw;
            }
        }

        /// <see cref="IDisposable"/>
        public void Dispose()
        {
            // Checking IsValueCreated avoids forcing the lazy, which would ask VDDK for volume
            // handles only to close them.
            if (_volumeHandles != null && _volumeHandles.IsValueCreated)
            {
                // Disposing the container disposes all its contents.
                _volumeHandles.Value.Dispose();
                _volumeHandles = null;
            }

            if (_diskSetHandle != null)
            {
                _diskSetHandle.Dispose();
                _diskSetHandle = null;
            }
        }

        /// <see cref="IVirtualDiskSet.GetVolumes"/>
        public ICollection<IVirtualDiskVolume> GetVolumes()
        {
            List<IVirtualDiskVolume> volumes = new List<IVirtualDiskVolume>();

            uint diskVolumeOrdinal = 0;
            // Ordinals follow the enumeration order of the handle collection, starting at 0.
            foreach (var volumeHandle in _volumeHandles.Value)
            {
                volumes.Add(new VmdkVirtualDiskVolume(diskVolumeOrdinal++, volumeHandle));
            }

            return volumes.AsReadOnly();
        }

        private IVddkVolumeHandlesCollection GetVolumeHandles()
        {
            return _vddkApi.GetVolumeHandles(_diskSetHandle);
        }
    }
}
