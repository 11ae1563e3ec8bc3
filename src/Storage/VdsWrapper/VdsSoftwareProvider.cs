/*
 * Wraps a VDS software provider to create packs and simple volumes and to move a foreign disk into
 * a pack. Volume creation and import both search the provider's packs for one holding the given
 * disk, and throw ArgumentException naming diskId when none does.
 */
using System;
using System.Linq;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    public class VdsSoftwareProvider : VdsProvider, IVdsSoftwareProvider
    {
        public VdsSoftwareProvider(
            Microsoft.Storage.Vds.Service service,
            Microsoft.Storage.Vds.Provider provider,
            bool basic)
            : base(service, provider)
        {
            Basic = basic;
        }

        public bool Basic { get; private set; }

        private Microsoft.Storage.Vds.SoftwareProvider SoftwareProvider => Provider as Microsoft.Storage.Vds.SoftwareProvider;

        /// <summary>
        /// Adds the disk to a newly created pack with the given partition style; the pack wrapper
        /// is disposed once the disk is added.
        /// </summary>
        public void CreateNewDiskAndPack(Guid diskId, Microsoft.Storage.Vds.PartitionStyle partitionStyle)
        {
            using (var pack = this.SoftwareProvider.CreatePack())
            {
                pack.AddDisk(diskId, partitionStyle, false);
            }
        }

        public Guid CreateNewVolume(Guid diskId, ulong volumeSize)
        {
            using (var packs = this.SoftwareProvider.Packs)
            {
                // Takes the first pack that passes IsFixedDiskPack and lists the disk among its
                // members.
                var properPack = packs.Cast<Microsoft.Storage.Vds.Pack>().FirstOrDefault(singlePack =>
                    VdsProvider.IsFixedDiskPack(singlePack) &&
                    IsPackContainingDisk(singlePack, diskId));

                if (properPack == null)
                {
                    throw new ArgumentException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.ProperVdsPackHasNotBeenFound, diskId), "diskId");
                }

                // A single input disk covering the whole requested size, so the volume is built on
                // that one disk.
                var inputDisk = new Microsoft.Storage.Vds.InputDisk[] { new Microsoft.Storage.Vds.InputDisk() { DiskId = diskId, Size = volumeSize } };
                var async = properPack.BeginCreateVolume(Microsoft.Storage.Vds.VolumeType.Simple, inputDisk, 0, null, null);

                // Blocks the caller until the asynchronous creation completes, making this method
                // synchronous.
                async.AsyncWaitHandle.WaitOne();

                // Only the Id is kept; the volume wrapper is disposed on return.
                using (var volume = properPack.EndCreateVolume(async))
                {
                    return volume.Id;
                }
            }
        }

        public void ImportForeignDisk(Guid diskId)
        {
            using (var packs = this.SoftwareProvider.Packs)
            {
                // Unlike CreateNewVolume, this search does not require a fixed-disk pack; any pack
                // listing the disk qualifies.
                var foreignPack = packs.Cast<Microsoft.Storage.Vds.Pack>().FirstOrDefault(
                    singlePack => singlePack.Disks.Cast<Microsoft.Storage.Vds.Advanced.AdvancedDisk>().Any(
                        singleDisk => singleDisk.Id.Equals(diskId)));

                if (foreignPack == null)
                {
                    throw new ArgumentException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.ProperVdsPackHasNotBeenFound, diskId), "diskId");
                }

                var import = new Guid[] { diskId };
                // The target is the first online pack, if there is one; otherwise a new pack is
                // created below.
                var destPack = packs.Cast<Microsoft.Storage.Vds.Pack>().FirstOrDefault(x => x.Status == Microsoft.Storage.Vds.PackStatus.Online);

                if (destPack != null)
                {
                    // Merge foreign disk into online pack.
                    foreignPack.MigrateDisks(import, destPack.Id, true, false);
                }
                else
                {
                    // Create new pack containing foreign disk.
                    using (var newPack = this.SoftwareProvider.CreatePack())
                    {
                        // Only the new pack's Id is needed for the migration, so its wrapper is
                        // disposed right after.
                        foreignPack.MigrateDisks(import, newPack.Id, true, false);
                    }
                }
            }
        }

        private static bool IsPackContainingDisk(Microsoft.Storage.Vds.Pack singlePack, Guid diskId)
        {
            return singlePack.Disks.Cast<Microsoft.Storage.Vds.Advanced.AdvancedDisk>().Any(
                singleDisk => singleDisk.Id.Equals(diskId));
        }
    }
}
