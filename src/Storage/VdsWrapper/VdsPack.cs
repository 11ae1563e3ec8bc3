/*
 * Wraps a VDS pack, building wrapper objects for its disks and its volumes once, in the
 * constructor, and exposing them as read-only views. A disk or volume whose wrapper constructor
 * throws is logged and left out, so either list can be shorter than the pack's own collection.
 * Dispose releases the disk wrappers, then the volume wrappers, then the pack. The finalizer path
 * releases nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Storage.Vds;

using Replay.Logging;

#nullable enable

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public class VdsPack : IVdsPack
    {
        /// <summary>
        /// Set to null by Dispose; Name and both build methods expect it to still be set.
        /// </summary>
        private Pack? _pack;
        private readonly List<IVdsDisk> _disks = new List<IVdsDisk>();
        private readonly List<IVdsVolume> _volumes = new List<IVdsVolume>();

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Disks are wrapped before volumes. The private build methods are called only from here,
        /// so neither list is rebuilt later.
        /// </summary>
        public VdsPack(Pack pack)
        {
            _pack = pack;

            BuildDisksList();
            BuildVolumesList();
        }

        ~VdsPack()
        {
            Dispose(false);
        }

        public string Name
        {
            get
            {
                // Must not be read after Dispose, because Dispose sets the pack to null.
                return _pack!.Name;
            }
        }

        public ICollection<IVdsDisk> Disks
        {
            get
            {
                // AsReadOnly wraps the list instead of copying it, so a view held by a caller
                // becomes empty once Dispose clears the list.
                return _disks.AsReadOnly();
            }
        }

        public ICollection<IVdsVolume> Volumes
        {
            get
            {
                return _volumes.AsReadOnly();
            }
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
                // Wrappers are released before the pack they were built from.
                ClearDisks();
                ClearVolumes();

                if (_pack != null)
                {
                    _pack.Dispose();
                    _pack = null;
                }
            }
        }

        private void ClearDisks()
        {
            // Only wrappers that implement IDisposable are disposed, but every entry is removed
            // afterwards.
            _disks.ForEach((IVdsDisk disk) =>
                {
                    if (disk is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                });
            _disks.Clear();
        }

        private void ClearVolumes()
        {
            _volumes.ForEach((IVdsVolume volume) =>
                {
                    if (volume is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                });
            _volumes.Clear();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This should never throw")]
        private void BuildDisksList()
        {
            // Empties the list first, so a rebuild never keeps stale wrappers.
            ClearDisks();

            foreach (Microsoft.Storage.Vds.Disk disk in _pack!.Disks)
            {
                IVdsDisk? wrapper = null;
                try
                {
                    wrapper = new VdsDisk(disk);
                }
                catch (Exception e)
                {
                    // A failing disk is only logged at trace level and skipped, so one bad disk
                    // does not stop the rest of the pack from being wrapped.
                    _logger.TraceException(e, "Failed to create VDS disk wrapper for physical disk '{0}'", disk.FriendlyName);
                }
                if (wrapper != null)
                {
                    _disks.Add(wrapper);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This should never throw")]
        private void BuildVolumesList()
        {
            ClearVolumes();

            foreach (Microsoft.Storage.Vds.Volume volume in _pack!.Volumes)
            {
                IVdsVolume? wrapper = null;
                try
                {
                    wrapper = new VdsVolume(volume);
                }
                catch (Exception e)
                {
                    // Same rule as for disks: the failing volume is skipped and construction
                    // carries on.
                    _logger.TraceException(e, "Failed to create VDS volume wrapper for volume '{0}'", volume.Name);
                }
                if (wrapper != null)
                {
                    _volumes.Add(wrapper);
                }
            }
        }
    }
}
