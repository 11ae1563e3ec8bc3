/*
 * Makes virtual disks on RAID controllers, reports the free space and RAID levels that an
 * enclosure allows, checks the health of an enclosure's disks, and reads and writes the
 * provisioning configuration that records the provisioned volumes.
 */
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning
{
    /// <summary>
    /// Builds virtual disks on the appliance's RAID controllers and keeps the appliance's
    /// provisioning configuration on its volumes.
    /// </summary>
    public interface IRaidVirtualDiskService
    {
        uint CreateVirtualDisk(VirtualDiskCreationParameters parameters);

        /// <summary>
        /// Each query comes in two forms: by controller and enclosure id strings, or by an
        /// IEnclosure object.
        /// </summary>
        ulong GetAvailableUnallocatedSpace(string controllerId, string enclosureId, RaidType raidType);

        ulong GetAvailableUnallocatedSpace(IEnclosure enclosure, RaidType raidType);

        RaidTypeCollection GetAvailableRaidTypesForController(string controllerId, string enclosureId);

        RaidTypeCollection GetAvailableRaidTypesForEnclosure(IEnclosure enclosure);

        void VerifyEnclosureDisksHealth(string controllerId, string enclosureId);

        ProvisioningVolumesConfiguration ReadProvisioningConfiguration();

        /// <summary>
        /// This pairs with ReadProvisioningConfiguration; the configuration it writes is the one
        /// that read returns.
        /// </summary>
        void UpdateProvisioningConfiguration(ProvisioningVolumesConfiguration configuration);
    }
}
