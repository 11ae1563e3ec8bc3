namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    using System.Collections.Generic;
    using System.Linq;

    using Replay.Common.Contracts.OperatingSystem.Provisioning;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

    /// <summary>
    /// Represents a single virtual disk (Storage volume) on scsi/raid controller.
    /// </summary>
    public sealed class StorageVolume : StorageObjectBase, IStorageVolume
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageVolume"/> class.
        /// </summary>
        /// <param name="storageObjectsProvider">The <see cref="IStorageObjectsProvider"/> instance that can manage the specified storage volume.</param>
        /// <param name="storagePool">The storage pool that contains the storage volume.</param>
        /// <param name="id">The storage volume unique identifier.</param>
        /// <param name="name">The storage volume name.</param>
        /// <param name="diskSystemNumber">The disk number on system.</param>
        /// <param name="raidType">The raid level.</param>
        /// <param name="capacity">The storage volume capacity.</param>
        /// <param name="healthState">The with which health state storage volume is.</param>
        /// <param name="deviceId">The Windows device name for the disk.</param>
        public StorageVolume(
            IStorageObjectsProvider storageObjectsProvider, 
            IStoragePool storagePool, 
            string id, 
            string name, 
            uint diskSystemNumber,
            RaidType raidType,
            ulong capacity,
            HealthState healthState,
            string deviceId)
            : base(storageObjectsProvider, id, name)
        {
            // The volume holds no disk list of its own; disks and enclosure are reached through
            // StoragePool, which must therefore be non-null for GetDisks and the summary.
            this.StoragePool = storagePool;
            this.DiskSystemNumber = diskSystemNumber;
            this.RaidType = raidType;
            this.Capacity = capacity;
            this.HealthState = healthState;
            this.DeviceId = deviceId;
        }

        #endregion

        #region Properties

        #region IStorageVolume properties

        /// <summary>
        /// Gets the storage pool that contains this storage volume.
        /// </summary>
        public IStoragePool StoragePool { get; private set; }

        /// <summary>
        /// Gets the storage volume number on system.
        /// </summary>
        public uint DiskSystemNumber { get; private set; }

        /// <summary>
        /// Gets the raid level.
        /// </summary>
        public RaidType RaidType { get; private set; }

        /// <summary>
        /// Gets the storage volume capacity.
        /// </summary>
        public ulong Capacity { get; private set; }

        /// <summary>
        /// Gets the health state.
        /// </summary>
        public HealthState HealthState { get; private set; }

        /// <summary>
        /// Gets the Windows device name for the disk.
        /// </summary>
        /// <remarks>It maps storage volume to windows system drive.</remarks>
        public string DeviceId { get; private set; }

        #endregion

        #endregion

        #region IStorageVolume implementation

        /// <summary>
        /// Gets the disks which contain this storage volume.
        /// </summary>
        /// <returns>
        /// The collection of disks.
        /// </returns>
        public IEnumerable<IPhysicalDisk> GetDisks()
        {
            // Returns every disk of the containing pool, so when a pool holds several volumes each
            // of them reports the same disks.
            return this.StoragePool.GetDisks();
        }

        /// <summary>
        /// Gets the summary from storage volume.
        /// </summary>
        /// <returns>
        /// Storage volume summary.
        /// </returns>
        public StorageVolumeSummary GetStorageVolumeSummary()
        {
            // StoragePool.Enclosure.Controller is walked without null checks, so any missing link
            // throws here. ControllerId and EnclosureId both come from the pool's enclosure, not
            // from the disks.
            var summary = new StorageVolumeSummary
            {
                Capacity = this.Capacity,
                ControllerId = this.StoragePool.Enclosure.Controller.Id,
                ControllerName = this.StoragePool.Enclosure.Controller.Name,
                DeviceId = this.DeviceId,
                DiskSystemNumber = this.DiskSystemNumber,
                HealthState = this.HealthState,
                Name = this.Name,
                RaidLevel = this.RaidType,
                EnclosureId = this.StoragePool.Enclosure.Id,
            };

            // Each disk adds one slot summary, in the order the pool yields them; a pool with no
            // disks leaves DriveSlotsSummary empty but still produces a summary.
            foreach (var disk in this.GetDisks())
            {
                summary.DriveSlotsSummary.Add(disk.GetDiskSummary());
            }

            // The enclosure name is added once, after the disks, however many disks were listed.
            summary.EnclosuresName.Add(StoragePool.Enclosure.EnclosureName);
            return summary;
        }

        /// <summary>
        /// Sets the disk on which operating system is installed as bootable.
        /// </summary>
        public void SetBootable()
        {
            // The provider marks this volume as the boot volume; nothing on this object changes.
            this.StorageObjectsProvider.SetStorageVolumeBootable(this);
        }

        #endregion
    }
}
