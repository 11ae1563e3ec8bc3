using Microsoft.Storage.Vds;
using FileSystemType = Microsoft.Storage.Vds.FileSystemType;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Common.Implementation.Storage.VdsWrapper.DiskArea;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Diagnostics.Contracts;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Builds the backup metadata from the disk management service, recording each pack disk, each
    /// uninitialized disk and each volume that passes the filters in RefreshPackVolumes.
    /// </summary>
    public class StorageMetadataVds : StorageMetadataBase, IStorageMetadataVds
    {
        /// <summary>
        /// Compared case-insensitively against a disk's adaptor name. A non-fixed disk on this
        /// adaptor is kept only when includeReplayVirtualDisks is true, and every other non-fixed
        /// disk is skipped.
        /// </summary>
        private const string ReplayVirtualDiskAdapterName = "Rapid Recovery VStor Adapter";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private ICollection<IVdsProvider> _providers;

        private ICollection<IVdsDisk> _unallocatedDisks;

        public StorageMetadataVds(
            IStorageService storageService,
            IWin32 win32,
            ITevoLibWrapper driverApi,
            IWmiWrapperFactory wmiWrapperFactory,
            IVdsService service,
            bool includeReplayVirtualDisks,
            bool includeNonSnapableVolumes,
            bool force = false,
            bool autoMount = false)
            : base(storageService, win32, driverApi, wmiWrapperFactory)
        {
            VdsService = service;
            // Refresh runs inside the constructor, so VdsService has to be assigned on the line
            // above or PerformRefresh would find it null.
            Refresh(includeReplayVirtualDisks, includeNonSnapableVolumes, force, autoMount);
        }

        public IVdsService VdsService { get; private set; }

        public ICollection<IVdsProvider> Providers
        {
            get { return _providers; }
        }

        public ICollection<IVdsDisk> UnallocatedDisks
        {
            get { return _unallocatedDisks; }
        }

        /// <summary>
        /// Searches pack disks first and then the disks outside any pack. Returns null when no disk
        /// has the id.
        /// </summary>
        public IVdsDisk FindDisk(Guid id)
        {
            foreach (var provider in _providers)
            {
                foreach (IVdsPack pack in provider.Packs)
                {
                    foreach (IVdsDisk disk in pack.Disks)
                    {
                        if (disk.Id == id)
                        {
                            return disk;
                        }
                    }
                }

                // these disks are not part of a pack
                foreach (IVdsDisk disk in _unallocatedDisks)
                {
                    if (disk.Id == id)
                    {
                        return disk;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only volumes that belong to a pack are searched, so this returns null for anything
        /// outside a pack.
        /// </summary>
        public IVdsVolume FindVolume(Guid id)
        {
            foreach (var provider in _providers)
            {
                foreach (IVdsPack pack in provider.Packs)
                {
                    foreach (IVdsVolume volume in pack.Volumes)
                    {
                        if (volume.Id == id)
                        {
                            return volume;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches only disks whose underlying API object is an AdvancedDisk. Returns null when the
        /// id is missing or the disk is of another kind.
        /// </summary>
        public IVdsDisk FindAdvancedDisk(Guid diskId)
        {
            // Reads through the Providers property, so calling this before the first refresh or
            // after Dispose throws, because _providers is null then.
            return
                Providers.SelectMany(x => x.Packs).SelectMany(x => x.Disks).Where(x => x.Id == diskId).Where(x => x.VdsApiDisk is Microsoft.Storage.Vds.Advanced.AdvancedDisk).FirstOrDefault();
        }

        /// <summary>
        /// Everything here runs under the service lock, so the provider list, the unallocated disks
        /// and the cached disks and volumes are replaced together as one step.
        /// </summary>
        protected override void PerformRefresh(
            bool force,
            bool includeReplayVirtualDisks,
            bool includeNonSnapableVolumes,
            bool autoMount)
        {
            using (((IVdsServiceInternal)VdsService).Lock())
            {
                // The service hands back new provider and unallocated-disk collections. The cached
                // metadata is cleared right after so that no entries built from the previous
                // enumeration are left behind.
                _providers = VdsService.Refresh(force, out _unallocatedDisks);

                ClearDiskAndVolumes();

                using (NDC.Push("[Refresh VDS v{0}]", VdsService.Version))
                {
                    this.RefreshProviders(includeReplayVirtualDisks, includeNonSnapableVolumes);

                    // Ensure all the volume devices are enumerated so that we can fetch size and other info
                    // with minimum performance hit later when we actually need this info.
                    List<string> volumes = global::Replay.Common.NativeWrapper.Metadata.DeviceConfiguration.EnumHarddiskVolumes();

                    this.TryCollectCustomVolumes(volumes);
                }

                // Runs after the logging context is popped but still inside the lock, once all
                // disks and volumes have been collected.
                this.FixCsvVolumes();
            }
        }

        /// <summary>
        /// Disposes only the items that implement IDisposable, then nulls both fields, so any later
        /// Find call throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_providers != null)
                {
                    _providers.OfType<IDisposable>().ForEach(item => item.Dispose());
                    _providers = null;
                }

                if (_unallocatedDisks != null)
                {
                    _unallocatedDisks.OfType<IDisposable>().ForEach(item => item.Dispose());
                    _unallocatedDisks = null;
                }
            }

            base.Dispose(disposing);
        }
        
        /// <summary>
        /// Pack disks are recorded before the disks outside any pack. Disks outside a pack are
        /// added without any fixed-disk or sector-size checks, and only their uninitialized areas
        /// are built.
        /// </summary>
        private void RefreshProviders(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes)
        {
            // refresh all packs and disks
            foreach (IVdsProvider provider in _providers)
            {
                RefreshProviders(provider, includeReplayVirtualDisks, includeNonSnapableVolumes);
            }

            // refresh all uninitialized (not part of a pack) disks
            foreach (IVdsDisk disk in _unallocatedDisks)
            {
                DiskMetadataVds diskDescriptor = new DiskMetadataVds(this, disk, Win32);

                diskDescriptor.BuildUninitializedDiskAreas(disk);

                AddDisk(diskDescriptor);
            }
        }

        private void RefreshProviders(IVdsProvider provider, bool includeReplayVirtualDisks, bool includeNonSnapableVolumes)
        {
            using (NDC.Push("[Provider '{0}']", provider.Name))
            {
                foreach (IVdsPack pack in provider.Packs)
                {
                    RefreshPack(pack, includeReplayVirtualDisks, includeNonSnapableVolumes);
                }
            }
        }

        private void RefreshPack(IVdsPack pack, bool includeReplayVirtualDisks, bool includeNonSnapableVolumes)
        {
            using (NDC.Push("[Pack '{0}']", pack.Name))
            {
                RefreshPackDisks(pack, includeReplayVirtualDisks);
                this.RefreshPackVolumes(pack, includeReplayVirtualDisks, includeNonSnapableVolumes);
            }
        }

        /// <summary>
        /// A disk reporting zero bytes per sector is skipped. A non-fixed disk is skipped unless it
        /// is on the Replay adaptor and includeReplayVirtualDisks is true.
        /// </summary>
        private void RefreshPackDisks(IVdsPack pack, bool includeReplayVirtualDisks)
        {
            // loop through disks in pack
            foreach (IVdsDisk disk in pack.Disks)
            {
                using (NDC.Push("[Disk '{0}']", disk.Name))
                {
                    if (disk.BytesPerSector == 0)
                    {
                        _logger.Trace("Disk '{0}' in pack '{1}' has a Bytes Per Sector value of 0, which is clearly not valid.  Skipping this disk", disk.Name, pack.Name);
                        continue;
                    }

                    if (!disk.IsFixedDisk)
                    {
                        if (string.Compare(disk.VdsApiDisk.AdaptorName, ReplayVirtualDiskAdapterName, StringComparison.OrdinalIgnoreCase) == 0
                            && includeReplayVirtualDisks)
                        {
                            _logger.Debug("Disk '{0}', in pack '{1}' is Replay virtual disk and 'Include Replay Virtual Disks' flag is true, so it will be added", disk.Name, pack.Name);
                        }
                        else
                        {
                            _logger.Trace("Disk '{0}' in pack '{1}' is not a fixed disk, so it will be skipped", disk.Name, pack.Name);
                            continue;
                        }
                    }

                    DiskMetadataVds diskDescriptor = new DiskMetadataVds(this, disk, Win32);

                    // gather all disk sectors that contain metadata recognized by inbox filesystems
                    diskDescriptor.BuildMetadataSectors();

                    // gather all disk areas on this disk using recognized sectors.
                    diskDescriptor.BuildMetadataDiskAreas(pack);

                    // and store/cache this disk for use later
                    AddDisk(diskDescriptor);
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need to catch any exception here")]
        private void RefreshPackVolumes(IVdsPack pack, bool includeReplayVirtualDisks, bool includeNonSnapableVolumes)
        {
            // Counts only the volumes that are actually added, so the indexes stay dense. For
            // example, if the second of three volumes is skipped, the others get 0 and 1.
            uint index = 0;

            // loop through volumes in pack
            foreach (IVdsVolume volume in pack.Volumes)
            {
                try
                {
                    using (NDC.Push("[Volume '{0}']", volume.DeviceName))
                    {
                        /* There are some checks on this volume here:
                         * 1) It's not hidden, because they are almost certainly not-user visible, and do not have a mount point,
                         * which means that we can't re-create them when you do a repair
                         */
                        if (volume.Flags.HasFlag(VolumeFlags.Hidden))
                        {
                            _logger.Trace("Volume '{0}' has hidden attribute so it will be excluded", volume.DeviceName);
                            continue;
                        }
                        
                        /* 2) It's health status is ok, because otherwise trying bad to load it's file system is going to give bad
                         * metadata or an error.
                         */
                        if (volume.Status != VolumeStatus.Online)
                        {
                            _logger.Trace("Volume '{0}' has status '{1}' so it will be excluded", volume.DeviceName, volume.Status);
                            continue;
                        }

                        /* 4) It's filesystem is NTFS or ReFs, because we have code that makes snapshots and imaging work with those two file systems
                         * only. */

                        /* Hopefully the following issue is fixed: Work around a failure that appears to happen when trying to get the file system on volumes
                         * that are dynamic and whose disks have not been initialized for dynamic disks.  (The situation arrises when doing
                         *  a rollback of a set of dynamic disks).  Anyway, the error is an ArgumentException complaining that the
                         *  value is out of range.  For these volumes, go ahead and let them fail some other way when developer tries
                         *  to do something like create a snapshot.
                         */
                        FileSystemType fsType;
                        // Reading the file system type can throw. When it does, the volume is
                        // skipped with a warning instead of failing the whole refresh.
                        try
                        {
                            fsType = volume.FileSystemType;
                        }
                        catch (Exception argExcep)
                        {
                            string message = "Failed to obtain filesystem type of volume '{0}'." +
                                "It could be possible if the volume is dynamic and and located on one or more uninitialized disks." +
                                "This situation may appear during rollback of set of dynamic disks." +
                                "The volume will be excluded";
                            _logger.WarnException(argExcep, message, volume.DeviceName);

                            continue;
                        }

                        if ((fsType != FileSystemType.Ntfs) && (fsType != FileSystemType.ReFs))
                        {
                            if (includeNonSnapableVolumes)
                            {
                                _logger.Debug("Volume '{0}' has file system type '{1}' and 'Include Non-Ntfs Volumes' flag is true, so it will be added", volume.DeviceName, fsType);
                            }
                            else
                            {
                                _logger.Trace("Volume '{0}' has file system type {1} so it will be excluded", volume.DeviceName, fsType);
                                continue;
                            }
                        }
                        /* 5) The underlying disks for the volume are fixed, which are real disks.  Because I have been told that non-fixed
                         * virtual disks will return a volume that has status healthy, but that Windows will ignore when trying to
                         * do I/O to it.
                         */
                        else if (pack.Disks.Any(x => !x.IsFixedDisk))
                        {
                            // Only the pack's first disk is tested against the Replay adaptor
                            // name, even when a different disk in the pack is the non-fixed one.
                            IVdsDisk disk = pack.Disks.First();

                            if (string.Compare(disk.VdsApiDisk.AdaptorName, ReplayVirtualDiskAdapterName, StringComparison.OrdinalIgnoreCase) == 0
                                && includeReplayVirtualDisks)
                            {
                                _logger.Debug("Volume '{0}' is on a disk that is Replay virtual disk and 'Include Replay Virtual Disks' flag is true, so it will be added", volume.DeviceName);
                            }
                            else
                            {
                                _logger.Trace("Volume '{0}' is on a disk that is not fixed, so it will be excluded", volume.DeviceName);
                                continue;
                            }
                        }

                        // VDS only gives us the Volume Mount Point Name (ex: "\\.\Volume{e6a26b76-9f42-11e2-aa63-806e6f6e6963}\", but what we really
                        // want is the related Volume.  It turns out that the volume mount point name is a link to the volume name.
                        // Here we use the win32 api to fetch the volume name for the volume mount point, which is why we need IWin32.
                        _logger.Trace("Getting volume GUID path name for device name '{0}'", volume.DeviceName);
                        VolumeName volumeName = Win32.GetVolumeNameForVolumeMountPoint(volume.DeviceName);

                        _logger.Trace("Getting volume serial number for volume '{0}'", volumeName);

                        // Stays 0 whenever the serial number could not be read and that failure
                        // was not treated as fatal.
                        long volumeSerialNumber = 0;
                        try
                        {
                            using (IFileHandle hVolume = Win32.OpenVolumeReadOnly(volumeName))
                            {
                                try
                                {
                                    volumeSerialNumber = Win32.GetNtfsVolumeData(hVolume).VolumeSerialNumber;
                                }
                                // For storage requirements calculation on server side it is needed to use non-NTFS volumes
                                catch (Exception)
                                {
                                    // To swallow the exception here means to delay exception handling until the moment
                                    // of attempt of real processing of the volume
                                    if (!includeNonSnapableVolumes)
                                    {
                                        // Without includeNonSnapableVolumes, the error is
                                        // rethrown. A Win32ApiFailedException is then caught below
                                        // as a warning, while any other exception type escapes the
                                        // refresh.
                                        throw;
                                    }
                                }
                            }
                        }
                        catch (Win32ApiFailedException fs)
                        {
                            // Its not really a fatal thing because we don't really NEED the volume serial number
                            // Basically we said it was supported in VDS, so go ahead and snapshot it anyway.
                            _logger.WarnException(fs, "Failed to open volume '{0}' for getting serial number", volumeName);
                        }

                        // and store/cache this volume for use later
                        this.AddVolume(new VolumeMetadataVds(this, Win32, volume, volumeName, volumeSerialNumber, index++));
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    try
                    {
                        VolumeName volumeName = Win32.GetVolumeNameForVolumeMountPoint(volume.DeviceName);
                        this.AddInaccessibleVolume(volumeName);
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorException(e, "Unable to add inaccessible volume to inaccessible volumes collection");
                    }

                    _logger.TraceException(ex, "Access denied getting file system information for vds volume, likely due to insufficient rights. This volume will be skipped");
                    continue;
                }
            }
        }
    }
}
