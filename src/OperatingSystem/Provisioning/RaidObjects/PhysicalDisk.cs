namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    using System;

    using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

    /// <summary>
    /// Represents a single logical disk attached to scsi/raid controller.
    /// </summary>
    public sealed class PhysicalDisk : StorageObjectBase, IPhysicalDisk
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PhysicalDisk" /> class.
        /// </summary>
        /// <param name="storageObjectsProvider">The <see cref="IStorageObjectsProvider" /> instance that can manage the specified disk.</param>
        /// <param name="enclosure">The <see cref="Enclosure" /> that contains the disk.</param>
        /// <param name="storagePool">The <see cref="IStoragePool" /> that contains the disk.</param>
        /// <param name="id">The logical disk instance id.</param>
        /// <param name="name">The logical disk name.</param>
        /// <param name="parentStoragePoolInstanceId">The parent storage pool instance.</param>
        /// <param name="status">The logical disk status.</param>
        /// <param name="capacity">The capacity of logical disk in bytes.</param>
        /// <param name="busType">The disk bus type.</param>
        /// <param name="vendorId">The ID of the disk vendor.</param>
        /// <param name="productId">The disk product ID.</param>
        /// <param name="serialNumber">The disk physical serial number.</param>
        /// <param name="firmwareVersion">The firmware version.</param>
        /// <param name="hasPredictiveFailure">Is there predictive failure?.</param>
        /// <param name="isFree">Is a disk part of virtual disk?.</param>
        /// <param name="hasForeign">Is disk foreign?.</param>
        /// <param name="healthState">The logical disk health state.</param>
        /// <param name="slotNumber">The drive slot number.</param>
        /// <param name="tag">Disk tag.</param>
        /// <param name="isRemoved">Physical disk is removed.</param>
        public PhysicalDisk(
            IStorageObjectsProvider storageObjectsProvider,
            IEnclosure enclosure,
            IStoragePool storagePool,
            string id, 
            string name, 
            string parentStoragePoolInstanceId,
            DiskDriveStatus status,
            ulong capacity,
            string busType,
            string vendorId,
            string productId,
            string serialNumber,
            string firmwareVersion,
            bool hasPredictiveFailure,
            bool isFree,
            bool hasForeign, 
            HealthState healthState,
            int slotNumber,
            string tag,
            bool isRemoved)
            : base(storageObjectsProvider, id, name)
        {
            // Every value is stored as given, with no null or range checks, and the private
            // setters keep the disk unchanged after construction. Status and HealthState arrive
            // separately and neither is derived from the other.
            this.Enclosure = enclosure;
            this.StoragePool = storagePool;
            this.ParentStoragePoolInstanceId = parentStoragePoolInstanceId;
            this.Status = status;
            this.Capacity = capacity;
            this.BusType = busType;
            this.VendorId = vendorId;
            this.ProductId = productId;
            this.SerialNumber = serialNumber;
            this.FirmwareVersion = firmwareVersion;
            this.HasPredictiveFailure = hasPredictiveFailure;
            this.IsFree = isFree;
            this.HasForeign = hasForeign;
            this.HealthState = healthState;
            this.SlotNumber = slotNumber;
            this.Tag = tag;
            this.IsRemoved = isRemoved;
        }

        /// <summary>
        /// The form the LSI provider builds disks with: the drive's element name is its name, its
        /// drive tag (the provider's key of the drive) its id. No storage volume is kept on a disk;
        /// the provider passes null.
        /// </summary>
        public PhysicalDisk(
            IStorageObjectsProvider storageObjectsProvider,
            IEnclosure enclosure,
            IStoragePool storagePool,
            IStorageVolume storageVolume,
            string deviceName,
            string parentStoragePoolInstanceId,
            DiskDriveStatus status,
            ulong capacity,
            string busType,
            string vendor,
            string productModel,
            string serialNumber,
            string firmwareVersion,
            bool hasPredictiveFailures,
            bool isFree,
            bool hasForeign,
            HealthState state,
            int slotNumber,
            string driveTag,
            bool isRemoved = false)
            : this(storageObjectsProvider, enclosure, storagePool, driveTag, deviceName, parentStoragePoolInstanceId, status, capacity,
                busType, vendor, productModel, serialNumber, firmwareVersion, hasPredictiveFailures, isFree, hasForeign, state, slotNumber,
                driveTag, isRemoved)
        {
        }

        #endregion

        #region Properties

        #region IPhysicalDisk properties

        /// <summary>
        /// Gets the enclosure containing the disk.
        /// </summary>
        public IEnclosure Enclosure { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the disk contains failures.
        /// </summary>
        public bool HasFailures
        {
            get
            {
                // A disk counts as failed when it carries a foreign configuration, reports a
                // predictive failure, or has any status other than Good or Unknown. Unknown
                // therefore passes while UnknownDrive and BadLun fail; for example a Good disk
                // with HasForeign set still reports a failure. IsRemoved and HealthState play no
                // part in this check.
                return this.HasForeign || this.HasPredictiveFailure || this.Status == DiskDriveStatus.UnknownDrive
                       || this.Status == DiskDriveStatus.BadLun || (this.Status != DiskDriveStatus.Good
                       && this.Status != DiskDriveStatus.Unknown);
            }
        }

        /// <summary>
        /// Gets the storage pool to which this disk belongs to.
        /// </summary>
        public IStoragePool StoragePool { get; private set; }

        /// <summary>
        /// Gets the pool which belongs to disk.
        /// </summary>
        public string ParentStoragePoolInstanceId { get; private set; }

        /// <summary>
        /// Gets the status of physical disk.
        /// </summary>
        public DiskDriveStatus Status { get; private set; }

        /// <summary>
        /// Gets the drive capacity in bytes.
        /// </summary>
        public ulong Capacity { get; private set; }

        /// <summary>
        /// Gets disk's bus type.
        /// </summary>
        public string BusType { get; private set; }

        /// <summary>
        /// Gets the vendor's unique ID.
        /// </summary>
        public string VendorId { get; private set; }

        /// <summary>
        /// Gets the drive product identified.
        /// </summary>
        public string ProductId { get; private set; }

        /// <summary>
        /// Gets the physical disk serial number.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets the disk firmware version.
        /// </summary>
        public string FirmwareVersion { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the disk has predictive failure.
        /// </summary>
        public bool HasPredictiveFailure { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the disk is free (not a part of virtual disk).
        /// </summary>
        public bool IsFree { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the disk contains a foreign configuration.
        /// </summary>
        public bool HasForeign { get; private set; }
        
        /// <summary>
        /// Gets current health status of virtual disk.
        /// </summary>
        public HealthState HealthState { get; private set; }

        /// <summary>
        /// Gets physical disk slot number.
        /// </summary>
        public int SlotNumber { get; private set; }

        /// <summary>
        /// Gets physical disk's user defined reference tag.
        /// </summary>
        public string Tag { get; private set; }

        /// <summary>
        /// Gets a value indicating whether physical disk is removed.
        /// </summary>
        public bool IsRemoved { get; private set; }

        #endregion

        #endregion

        #region IPhysicalDisk implementation

        /// <summary>
        /// Gets the storage disk summary.
        /// </summary>
        /// <returns>
        ///  Storage drive summary.
        /// </returns>
        public DriveSlotSummary GetDiskSummary()
        {
            // Enclosure is dereferenced here, so a disk built with a null enclosure throws when
            // summarized. HealthState is copied to State and IsFree to IsFreeSlot; SlotNumber, Tag
            // and ParentStoragePoolInstanceId are not carried into the summary.
            return new DriveSlotSummary
            {
                BusType = this.BusType,
                Capacity = this.Capacity,
                EnclosureId = this.Enclosure.Id,
                FirmwareVersion = this.FirmwareVersion,
                HasPredictiveFailure = this.HasPredictiveFailure,
                IsFreeSlot = this.IsFree,
                Name = this.Name,
                ProductId = this.ProductId,
                SerialNumber = this.SerialNumber,
                State = this.HealthState,
                Status = this.Status,
                VendorId = this.VendorId,
                HasForeign = this.HasForeign,
                IsRemoved = this.IsRemoved
            };
        }

        /// <summary>
        /// Clears the drive to discard configuration and start with a blank slate.
        /// </summary>
        public void Clear()
        {
            // The clear is carried out by the provider this disk was created with. This object
            // keeps no record that a clear is running, so its Status and IsFree stay as they were
            // captured.
            this.StorageObjectsProvider.StartDiskClearOperation(this);
        }

        /// <summary>
        /// Stops the disk cleanup operation. 
        /// </summary>
        public void StopClear()
        {
            // Delegates to the same provider as Clear, passing this disk as the target; nothing
            // here checks that a clear was started first.
            this.StorageObjectsProvider.StopDiskClearOperation(this);
        }
        #endregion
    }
}
