/*
 * Holds one RAID virtual disk: its names and ids, the Windows disk number, capacity, RAID level,
 * health and owning controller, plus the drive slots it spans and the enclosure names.
 */
using System.Collections.ObjectModel;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// A virtual disk of a RAID controller and the drive slots it spans, as read at one moment.
    /// </summary>
    public class StorageVolumeSummary
    {
        public StorageVolumeSummary()
        {
            // Both collections are created once here and are get-only, so readers can enumerate
            // them without null checks and writers add to them.
            DriveSlotsSummary = new Collection<DriveSlotSummary>();
            EnclosuresName = new Collection<string>();
        }

        public string Name { get; set; }
        public string DeviceId { get; set; }
        public uint DiskSystemNumber { get; set; }
        public ulong Capacity { get; set; }
        public RaidType RaidLevel { get; set; }
        public HealthState HealthState { get; set; }
        public string ControllerId { get; set; }
        public string ControllerName { get; set; }
        public string EnclosureId { get; set; }
        public Collection<DriveSlotSummary> DriveSlotsSummary { get; }
        public Collection<string> EnclosuresName { get; }
    }
}
