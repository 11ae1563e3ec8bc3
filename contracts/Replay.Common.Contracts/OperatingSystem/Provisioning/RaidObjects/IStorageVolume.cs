using System.Collections.Generic;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// A virtual disk of a storage pool, seen by Windows as the disk DiskSystemNumber.
    /// </summary>
    public interface IStorageVolume : IStorageObject
    {
        IStoragePool StoragePool { get; }

        uint DiskSystemNumber { get; }

        RaidType RaidType { get; }

        ulong Capacity { get; }

        HealthState HealthState { get; }

        string DeviceId { get; }

        IEnumerable<IPhysicalDisk> GetDisks();

        StorageVolumeSummary GetStorageVolumeSummary();

        void SetBootable();
    }
}
