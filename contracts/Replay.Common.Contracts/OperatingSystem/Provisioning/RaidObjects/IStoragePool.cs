using System.Collections.Generic;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// A group of disks of one RAID level on an enclosure, from which volumes are cut.
    /// </summary>
    public interface IStoragePool : IStorageObject
    {
        IEnclosure Enclosure { get; }

        ulong FreeSpace { get; }

        RaidType RaidType { get; }

        string InstanceId { get; }

        IEnumerable<IStorageVolume> GetStorageVolumes();

        IEnumerable<IPhysicalDisk> GetDisks();
    }
}
