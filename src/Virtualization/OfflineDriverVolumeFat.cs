/*
 * Reads and changes driver metadata on an offline FAT32 or exFAT volume by opening a
 * FatDriverVolume on the mount point for each call and disposing it before returning. Only the
 * enabled and clean states, the epoch and the dirty mark are touched; failover-file cleaning and
 * log-file creation do nothing, and the log-file cluster query returns an empty result.
 */
using Replay.Common.Contracts.Drivers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Drivers;
using Replay.Logging;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.Virtualization
{
    public class OfflineDriverVolumeFat : IOfflineDriverVolume
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        // root of the volume to open the driver for
        private readonly string _mountPoint;
        private readonly IWin32 _win32;
        private readonly IStorageService _storageService;

        public OfflineDriverVolumeFat(string mountPoint, IWin32 win32, IStorageService storageService )
        {
            _mountPoint = mountPoint;
            _win32 = win32;
            _storageService = storageService;
        }

        #region IOfflineDriverVolume 
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is not fatal")]
        public uint GetFlags()
        {
            uint flags = 0;
            using (var driverVolume = new FatDriverVolume(new VolumeName(_mountPoint), _storageService, _win32))
            {
                try
                {
                    if (driverVolume.IsEnabled)
                    {
                        flags |= (uint)P2VVolumeFlags.Enabled;
                    }

                    if (driverVolume.IsClean)
                    {
                        // A clean volume reports both Clean and DeactivatedAsSecondary, so a
                        // caller sees 0, Enabled, Clean|DeactivatedAsSecondary, or all three.
                        flags |= (uint)(P2VVolumeFlags.Clean | P2VVolumeFlags.DeactivatedAsSecondary);
                    }
                }
                catch (Exception ex)
                {
                    // The failure is logged with the mount point and rethrown, so callers still
                    // receive the original exception.
                    _logger.WarnException(ex, "Failed to get driver metadata for offline FAT32 volume mounted to '{0}'", _mountPoint);
                    throw;
                }

            }

            return flags;
        }

        public void SetFlags(uint flags)
        {
            using (var driverVolume = new FatDriverVolume(new VolumeName(_mountPoint), _storageService, _win32))
            {
                // Only the Enabled bit acts here: the volume is enabled if it is not already, and
                // a cleared bit never disables it.
                if ((flags & (uint)P2VVolumeFlags.Enabled) != 0)
                {
                    if (!driverVolume.IsEnabled)
                    {
                        driverVolume.Enable();
                    }
                }

                if ((flags & (uint)(P2VVolumeFlags.DeactivatedAsSecondary) ) != 0 ||
                    (flags & (uint)(P2VVolumeFlags.Clean) ) != 0)
                {
                    //  nothing preventing below behavior, it will be done on change lines
                }
            }
        }

        public void SetFailoverFileClean()
        {
        }

        public void SetEpoch(uint newEpochNumber, uint previousEpochNumber)
        {
            using (var driverVolume = new FatDriverVolume(new VolumeName(_mountPoint), _storageService, _win32))
            {
                // The new and previous epochs are written with the two remaining metadata
                // arguments left null, and only afterwards is the volume marked dirty.
                driverVolume.ChangeDriverMetadata(
                        newEpochNumber,
                        previousEpochNumber,
                        null,
                        null);

                driverVolume.SetDirty();
            }
        }

        public System.Collections.Generic.ICollection<ClusterExtent> GetLogFileAllocatedClusters()
        {
            // The result is always an empty, writable collection.
            return new System.Collections.ObjectModel.Collection<ClusterExtent>
            {

            };
        }

        public void CreateLogFileForPostProcessingChanges()
        {
            return;
        }
        #endregion
    }
}
