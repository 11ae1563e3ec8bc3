/*
 * Contract for a drive or an empty drive slot. It links to its enclosure and pool, reports
 * identity, health and state flags, builds a summary, and starts or stops a clear of the drive.
 */
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// A drive (or an empty drive slot) of an enclosure.
    /// </summary>
    public interface IPhysicalDisk : IStorageObject
    {
        IEnclosure Enclosure { get; }

        bool HasFailures { get; }

        IStoragePool StoragePool { get; }

        string ParentStoragePoolInstanceId { get; }

        DiskDriveStatus Status { get; }

        ulong Capacity { get; }

        string BusType { get; }

        string VendorId { get; }

        string ProductId { get; }

        string SerialNumber { get; }

        string FirmwareVersion { get; }

        bool HasPredictiveFailure { get; }

        bool IsFree { get; }

        bool HasForeign { get; }

        HealthState HealthState { get; }

        int SlotNumber { get; }

        string Tag { get; }

        bool IsRemoved { get; }

        DriveSlotSummary GetDiskSummary();

        /// <summary>
        /// Same task as the provider's StartDiskClearOperation, which takes the disk as its
        /// argument.
        /// </summary>
        void Clear();

        /// <summary>
        /// Stops a clear that Clear started.
        /// </summary>
        void StopClear();
    }
}
