using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning
{
    /// <summary>
    /// A virtual disk to create on a controller's enclosure, and how its one partition is laid out.
    /// </summary>
    public class VirtualDiskCreationParameters
    {
        public string ControllerId { get; set; }

        public string EnclosureId { get; set; }

        public string DiskName { get; set; }

        public ulong DiskSize { get; set; }

        public RaidType RaidType { get; set; }

        public PartitionStyle PartitionStyle { get; set; }

        public bool MakePartitionActive { get; set; }
    }
}
