using Microsoft.Storage.Vds;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Common.Implementation.Storage.VdsWrapper.DiskArea;
using Replay.Common.Implementation.Storage.VdsWrapper.DiskChange;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Storage service built on the disk management service. It creates StorageMetadataVds
    /// snapshots, computes the partition changes a disk restore needs, and initializes, cleans and
    /// imports disks.
    /// </summary>
    public class StorageServiceVds : StorageServiceBase
    {
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        private IAdvancedDiskFactory _advancedDiskFactory;

        public StorageServiceVds(IVdsService service, IWin32 win32, ITevoLibWrapper driverApi, IWmiWrapperFactory wmiWrapperFactory, IAdvancedDiskFactory advancedDiskFactory)
            : base(win32, driverApi)
        {
            VdsService = service;
            _wmiWrapperFactory = wmiWrapperFactory;
            _advancedDiskFactory = advancedDiskFactory;
        }

        public IVdsService VdsService { get; private set; }

        /// <summary>
        ///             If this current metadata cannot make the current metadata, this function will simply fail.
        ///             If the live disk is safing uninitiatialized, that transition should be handled prior to calling
        ///             this function.
        ///             Its too complicated to handle here.
        /// </summary>
        /// <param name="originalMetadata">This is the original metadata before changes were made to the disk</param>
        /// <param name="currentDisk">This is the current state of the disk, it has been modified by changing partitions</param>
        /// <returns>The difference between the two disks, in the form of a collection of changes.</returns>
        [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "Not fully implemented yet")]
        public VdsDiskChangeCollection GetVdsDiskChanges(IStorageMetadata originalMetadata, IDiskMetadataVds currentDisk)
        {
            // Manually checking diskid like this is BAD because it depends on the original
            // disk being collected from VDS, and the IDiskmMetadata having the disk id set, which is not intuitive.
            IDiskMetadataVds originalDisk = originalMetadata.Disks.Where(disk => disk.Name == currentDisk.Name).Cast<IDiskMetadataVds>().FirstOrDefault();
            if (originalDisk == null)
            {
                throw new ArgumentException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.CanFindOriginalVersionOfDisk, currentDisk.Name));
            }

            VdsDiskChangeCollection changes = new VdsDiskChangeCollection();

            // First handle deleted partitions
            GetDeletedPartitionChanges(changes, currentDisk, originalDisk);

            // handle new partitions that have had volume images written to them
            GetWriteVolumeImageToNewPartitionChanges(changes, currentDisk);

            // handle existing partitions that have had volume images written to them
            GetWriteVolumeImageToExistingPartitionChanges(changes, currentDisk);

            // Handle partition attribute changes - specifically the bootable flag.
            // Since you can't really change the order of the partitions or their offsets, the bootable
            // flag is the only attribute that could change on an existing partition.
            // We focus only on the bootable flag here since all other changes to potential partition attributes are
            // really changes to the jobs themselves (ex: partition type, sector offset, length, label)
            // Since this change is easy and fast, we include the change to set the bootable flag here.
            GetBootableFlagChangesToExistingPartitions(changes, currentDisk, originalDisk);

            return changes;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        public void UninitializeDisk(IVdsDisk vdsDisk)
        {
            AdvancedDisk advancedDisk = new AdvancedDisk(vdsDisk);

            //  attempt to clean for next use
            IAsyncResult asyncResults = null;
            try
            {
                // The clean result is awaited right away. Any failure is logged as a warning and
                // never raised, so callers cannot tell whether the clean succeeded.
                asyncResults = advancedDisk.BeginCleanDisk(1, 1, 0, null, null);
                advancedDisk.EndCleanDisk(asyncResults);
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Caught exception trying clean disk");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "i want to here")]
        public void InitializeDisk(IVdsDisk vdsDisk, Microsoft.Storage.Vds.PartitionStyle partitionStyle, IStorageMetadataVds storageMetadata)
        {
            _logger.Debug("Initializing disk '{0}' with partition style '{1}'", vdsDisk.Name, partitionStyle);

            // get advanced disk reference
            AdvancedDisk advancedDisk = new AdvancedDisk(vdsDisk);

            // clear disk flags
            try
            {
                // Failure to clear the read-only flag is tolerated. Initialization goes on and
                // brings the disk online regardless.
                advancedDisk.Disk.ClearFlags(DiskFlags.ReadOnly);
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Caught exception trying to clear flags; expected on disk 0");
            }

            // We always have to bring an offline disk online, because otherwise CreatePartition will end up failing with an
            // access violation error.  Strangely, calling AddToPack will actually bring the disk online for you
            // if it is offline.  For this reason we do not call VdsDisk.AddToPack before calling Initialize.
            if (advancedDisk.Disk.Status != DiskStatus.Online)
            {
                _logger.Debug("Bringing disk '{0}' online", vdsDisk.Name);
                advancedDisk.Online();
            }
            else
            {
                _logger.Debug("Disk '{0}' is already online", vdsDisk.Name);
            }

            // Add disk to a new pack
            _logger.Debug("Adding disk '{0}' to a new pack", vdsDisk.Name);
            // Only the first software provider marked Basic is used to create the new pack. If
            // there is none, InvalidOperationException is thrown after all providers are logged.
            IEnumerable<VdsSoftwareProvider> providers = storageMetadata.Providers.Where(x => x is VdsSoftwareProvider).Cast<VdsSoftwareProvider>();
            VdsSoftwareProvider provider = providers.FirstOrDefault(x => x.Basic);
            if (provider == null)
            {
                _logger.Error("Could not find software provider in provider list:");
                foreach (IVdsProvider item in storageMetadata.Providers)
                {
                    _logger.Debug("Provider: {0}", item.GetType().ToString());
                }

                throw new InvalidOperationException(StorageLocalization.NoSoftwareProvider);
            }

            _logger.Debug("Creating new pack");
            provider.CreateNewDiskAndPack(vdsDisk.Id, partitionStyle);
        }

        public void ImportForeignDisk(Guid diskId, IStorageMetadataVds storageMetadata)
        {
            IEnumerable<VdsSoftwareProvider> providers = storageMetadata.Providers.Where(x => x is VdsSoftwareProvider).Cast<VdsSoftwareProvider>();
            // Picks the software provider whose packs already hold the disk id, so the disk must
            // appear in a pack in the metadata passed in.
            VdsSoftwareProvider provider = providers.FirstOrDefault(x => x.Packs.Any(pack => pack.Disks.Any(disk => disk.Id == diskId)));
            if (provider == null)
            {
                _logger.Error("Could not find software provider in provider list:");
                foreach (IVdsProvider item in storageMetadata.Providers)
                {
                    _logger.Debug("Provider: {0}", item.GetType().ToString());
                }

                throw new InvalidOperationException(StorageLocalization.NoSoftwareProvider);
            }
            
            _logger.Debug("Importing foreign dynamic disk");
            provider.ImportForeignDisk(diskId);
        }

        protected override IStorageMetadata CreateStorageMetadata(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force, bool autoMount)
        {
            return new StorageMetadataVds(this, Win32, DriverApi, _wmiWrapperFactory, VdsService, includeReplayVirtualDisks, includeNonSnapableVolumes, force, autoMount);
        }

        /// <summary>
        /// Get required changes for the user if they want to write volume images to new partitions.
        /// </summary>
        /// <param name="changes">The changes that are required to make the current metadata templated.</param>
        /// <param name="currentDisk">The current state of the disk.</param>
        /// <returns>
        /// Any and all new changes that need to be appended to the changes list (which is the first param).
        /// </returns>
        private void GetWriteVolumeImageToNewPartitionChanges(
            VdsDiskChangeCollection changes,
            IDiskMetadataVds currentDisk)
        {
            _logger.Debug("Looking for new partitions on disk '{0}'", currentDisk.Name);

            // loop through all disk areas
            foreach (DiskArea diskArea in currentDisk.DiskAreas)
            {
                // make sure we're dealing with a partition
                if (!(diskArea is PartitionDiskArea partitionDiskArea))
                {
                    continue;
                }

                // this is a partition, so for now assume we need to create a new partition
                VdsCreatePartitionDiskChange change = new VdsCreatePartitionDiskChange(currentDisk, this, partitionDiskArea, _advancedDiskFactory);

                // add this change to the collection
                changes.Add(change);

                // add bootable flag change if needed
                if (partitionDiskArea.Bootable)
                {
                    // The create change is passed here, which ties the flag change to the
                    // partition that change will produce.
                    VdsBootableFlagChange bootableFlagChange = new VdsBootableFlagChange(currentDisk, this, partitionDiskArea, change);
                    changes.Add(bootableFlagChange);
                }
            }

            _logger.Debug("Done looking for new partitions on disk '{0}'", currentDisk.Name);
        }

        /// <summary>
        /// Get required changes for the user if they want to write volume images to existing partitions.
        /// </summary>
        /// <param name="changes">The changes that are required to make the current metadata templated.</param>
        /// <param name="currentDisk">The current state of the disk.</param>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "currentDisk", Justification = "meh")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "changes", Justification = "meh")]
        private static void GetWriteVolumeImageToExistingPartitionChanges(VdsDiskChangeCollection changes, IDiskMetadataVds currentDisk)
        {
        }

        /// <summary>
        /// Get required changes for the user if they want to change any volume bootable flags.
        /// </summary>
        /// <param name="changes">The changes that are required to make the current metadata templated.</param>
        /// <param name="currentDisk">The current state of the disk.</param>
        /// <param name="originalDisk">The metadata of the disk when it was first imaged.</param>
        /// <returns>
        /// Any and all new changes that need to be appended to the changes list (which is the first param).
        /// </returns>
        private void GetBootableFlagChangesToExistingPartitions(
            VdsDiskChangeCollection changes,
            IDiskMetadataVds currentDisk,
            IDiskMetadataVds originalDisk)
        {
            _logger.Debug("Looking for changes to bootable flags on disk '{0}'", currentDisk.Name);

            // go through all of the partitions in the original (because we can't change the metadata of a partition that has been deleted)
            foreach (DiskArea originalDiskArea in originalDisk.DiskAreas)
            {
                // make sure this is a partition
                PartitionDiskArea originalPartitionArea = originalDiskArea as PartitionDiskArea;
                if (originalPartitionArea == null)
                {
                    continue;
                }

                _logger.Debug("Checking if partition '{0}' on disk '{1}' has had its bootable flag changed", originalPartitionArea.DriveLetter, currentDisk.Name);

                // find the same partition disk area in the current disk.  There won't be one if it was deleted (and we don't care about those).
                PartitionDiskArea currentPartitionArea = null;
                foreach (DiskArea currentDiskArea in currentDisk.DiskAreas)
                {
                    PartitionDiskArea p = currentDiskArea as PartitionDiskArea;

                    if (p != null)
                    {
                        // Equals on the disk area decides identity, so changing what it compares
                        // changes which partitions count as still present.
                        if (currentDiskArea.Equals(originalPartitionArea))
                        {
                            _logger.Debug("Partition '{0}' on disk '{1}' is still present", originalPartitionArea.DriveLetter, currentDisk.Name);
                            currentPartitionArea = p;
                            break;
                        }
                        else
                        {
                            continue; // keep searching (it's the right type, but not the right one yet)
                        }
                    }
                    else
                    {
                        continue; // keep searching (because we didn't agree on the type, not because we found the right one)
                    }
                }

                // ok, if the current one is null then there's no need to determine, but if it's not then we need to see if they agree on the bootable flag.
                // if they don't agree, capture it as a change that is required to take place.
                if (currentPartitionArea != null)
                {
                    if (originalPartitionArea.Bootable != currentPartitionArea.Bootable)
                    {
                        _logger.Debug(
                            "Partition '{0}' on disk '{1}' has had its bootable flag changed from {2} to {3}",
                            originalPartitionArea.DriveLetter,
                            currentDisk.Name,
                            originalPartitionArea.Bootable,
                            currentPartitionArea.Bootable);

                        // Unlike the new-partition case, no create change is linked here. The
                        // current partition area is passed in the fourth argument instead.
                        VdsBootableFlagChange change = new VdsBootableFlagChange(currentDisk, this, null, currentPartitionArea);
                        changes.Add(change);
                    }
                }
            }
        }

        /// <summary>
        /// Get required changes for the user if they want to issue any deleted partitions, which will (by definition) need to be re-created.
        /// </summary>
        /// <param name="changes">The changes that are required to make the current metadata templated.</param>
        /// <param name="currentDisk">The current state of the disk.</param>
        /// <param name="originalDisk">The metadata of the disk when it was first imaged.</param>
        /// <returns>
        /// Any and all new changes that need to be appended to the changes list (which is the first param).
        /// </returns>
        private void GetDeletedPartitionChanges(
            VdsDiskChangeCollection changes,
            IDiskMetadataVds currentDisk,
            IDiskMetadataVds originalDisk)
        {
            _logger.Debug("Looking for deleted partitions on disk '{0}'", currentDisk.Name);

            // ok, we need to go through all of the partitions, and find the ones that have been deleted.  To do this, we'll
            // go through all of the partition disk areas in the original metadata (since that's the one that we are using)
            // and look for each of those partition disk areas in the new disk area.  If they aren't there, they have been
            // deleted.  Simple!  Of course, we also have to make sure they were actually partition disk areas to start
            // so that we don't go about deleting things like a GPT System Partition, baby boot partition, MBR, and whatnot.
            foreach (IDiskArea originalDiskArea in originalDisk.DiskAreas)
            {
                // make sure this is a partition
                PartitionDiskArea originalPartitionArea = originalDiskArea as PartitionDiskArea;
                if (originalPartitionArea == null)
                {
                    continue;
                }

                _logger.Debug("Checking if partition '{0}' on disk '{1}' has been deleted", originalPartitionArea.DriveLetter, currentDisk.Name);

                // assume it's not there until we find otherwise.
                bool deleted = true;

                // find the same partition disk area in the current disk, but only if it exists.  If not it has been deleted.
                // Note that Contains uses the 'Equals()' operator.
                if (currentDisk.DiskAreas.OfType<PartitionDiskArea>().Contains(originalPartitionArea))
                {
                    _logger.Debug("Partition '{0}' on disk '{1}' is still present", originalPartitionArea.DriveLetter, currentDisk.Name);
                    deleted = false;
                }

                if (deleted)
                {
                    _logger.Debug("Partition '{0}' on disk '{1}' has been deleted", originalPartitionArea.DriveLetter, currentDisk.Name);

                    VdsDeletePartitionDiskChange change = new VdsDeletePartitionDiskChange(currentDisk, this, originalPartitionArea);
                    changes.Add(change);
                }
            }

            _logger.Debug("Done looking for deleted partitions on disk '{0}'", currentDisk.Name);
        }
    }
}
