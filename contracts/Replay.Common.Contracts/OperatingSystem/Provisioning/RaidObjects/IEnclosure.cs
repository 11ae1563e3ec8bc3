/*
 * Contract for an enclosure that points back to its controller. It reports chassis details, lists
 * its pools, volumes and disks, and creates or deletes volumes on itself.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// A chassis of disks on a controller (or the controller's own drives), with its pools.
    /// </summary>
    public interface IEnclosure : IStorageObject
    {
        IController Controller { get; }

        string ServiceTag { get; }

        ulong Capacity { get; }

        string FirmwareVersion { get; }

        int PositionInChain { get; }

        string EnclosureName { get; }

        string ChassisTag { get; }

        IEnumerable<IStoragePool> GetStoragePools();

        IEnumerable<IStorageVolume> GetStorageVolumes();

        /// <summary>
        /// Same arguments as IStorageObjectsProvider.CreateStorageVolume, except that this
        /// enclosure stands in for the first one.
        /// </summary>
        IStorageVolume CreateStorageVolume(string name, ulong capacity, RaidType raidType);

        /// <summary>
        /// Takes the volume object, such as one returned by GetStorageVolumes, not its name.
        /// </summary>
        void DeleteStorageVolume(IStorageVolume storageVolume);

        IEnumerable<IPhysicalDisk> GetDisks();

        IEnumerable<IPhysicalDisk> GetFreeDisks();

        EnclosureSummary GetEnclosureSummary();
    }
}
