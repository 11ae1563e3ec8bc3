namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    using System.Collections.Generic;
    using System.Linq;

    using Replay.Common.Contracts.OperatingSystem.Provisioning;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

    /// <summary>
    /// Storage pool on scsi/raid controller.
    /// </summary>
    public sealed class StoragePool : StorageObjectBase, IStoragePool
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StoragePool"/> class.
        /// </summary>
        /// <param name="storageObjectsProvider">The storage object provider instance that can manage this storage pool.</param>
        /// <param name="enclosure">The enclosure containing the storage pool.</param>
        /// <param name="id">The storage pool unique identifier.</param>
        /// <param name="name">The storage pool instance id.</param>
        /// <param name="freeSpace">The free space on storage pool in bytes.</param>
        /// <param name="raidType">The raid level.</param>
        /// <param name="instanceId">Storage pool instance identifier.</param>
        public StoragePool(
            IStorageObjectsProvider storageObjectsProvider, 
            IEnclosure enclosure, 
            string id, 
            string name, 
            ulong freeSpace, 
            RaidType raidType,
            string instanceId)
            : base(storageObjectsProvider, id, name)
        {
            // Disks are matched to this pool on InstanceId, not on Id, so InstanceId must hold the
            // same value the provider puts on each disk's pool.
            this.Enclosure = enclosure;
            this.FreeSpace = freeSpace;
            this.RaidType = raidType;
            this.InstanceId = instanceId;
        }

        #endregion

        #region Properties

        #region IStoragePool properties

        /// <summary>
        /// Gets the enclosure that contains this storage pool.
        /// </summary>
        public IEnclosure Enclosure { get; private set; }

        /// <summary>
        /// Gets the free space on storage pool (in bytes).
        /// </summary>
        public ulong FreeSpace { get; private set; }

        /// <summary>
        /// Gets the raid type.
        /// </summary>
        public RaidType RaidType { get; private set; }

        /// <summary>
        /// Gets the storage pool instance identifier.
        /// </summary>
        public string InstanceId { get; private set; }

        #endregion

        #endregion

        #region IStoragePool implementation

        /// <summary>
        /// Gets storage volumes for this pool.
        /// </summary>
        /// <returns>
        /// Collection of storage volumes.
        /// </returns>
        public IEnumerable<IStorageVolume> GetStorageVolumes()
        {
            // Volumes come from the provider on every call; nothing is cached on the pool.
            return this.StorageObjectsProvider.GetStorageVolumes(this);
        }

        /// <summary>
        /// Gets the disks from storage pool.
        /// </summary>
        /// <returns>
        /// The disk's collection.
        /// </returns>
        public IEnumerable<IPhysicalDisk> GetDisks()
        {
            // Asks the provider for every disk in this pool's enclosure and keeps those whose pool
            // InstanceId matches ignoring case, so free disks with no pool drop out. Filtering is
            // deferred until the result is enumerated. Two null instance ids compare equal, so a
            // pool without one matches disks whose pool also lacks one.
            return this.StorageObjectsProvider.GetDisks(this.Enclosure).Where(
                d => d.StoragePool != null &&
                     string.Equals(this.InstanceId, d.StoragePool.InstanceId, System.StringComparison.OrdinalIgnoreCase));
        }

        #endregion
    }
}
