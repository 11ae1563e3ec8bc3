using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// A drive slot of an enclosure and the drive in it, as read at one moment.
    /// </summary>
    public class DriveSlotSummary
    {
        public string Name { get; set; }
        public string EnclosureId { get; set; }
        public string BusType { get; set; }
        public ulong Capacity { get; set; }
        public string VendorId { get; set; }
        public string ProductId { get; set; }
        public string SerialNumber { get; set; }
        public string FirmwareVersion { get; set; }
        public bool HasPredictiveFailure { get; set; }
        public bool HasForeign { get; set; }
        public bool IsFreeSlot { get; set; }
        public bool IsRemoved { get; set; }
        public HealthState State { get; set; }
        public DiskDriveStatus Status { get; set; }
    }
}
