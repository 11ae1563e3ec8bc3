/*
 * Looks up disk groups by enclosure name, and by enclosure and group name, for the server model it
 * reports, and produces default names for repository disks.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration.XmlContracts;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration
{
    /// <summary>
    /// The disk groups each appliance model lays out on its enclosures.
    /// </summary>
    public interface IApplianceModelMetadataService
    {
        string ServerModelName { get; }

        DiskGroup GetDiskGroup(string enclosureName, string diskGroupName);

        IEnumerable<DiskGroup> GetDiskGroups(string enclosureName);

        /// <summary>
        /// Takes the repository volumes already recorded, the disk group and the storage volumes
        /// present, and returns a name for a new repository disk.
        /// </summary>
        string GenerateDefaultRepositoryDiskName(
            ProvisioningRepositoryVolumesCollection knownRepositoryDisks,
            DiskGroup diskGroup,
            IList<IStorageVolume> allAvailableDisks);
    }
}
