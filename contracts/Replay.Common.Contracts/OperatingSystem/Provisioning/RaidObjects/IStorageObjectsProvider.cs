/*
 * Contract for the backend behind the RAID storage objects. It walks down from controllers to
 * enclosures, pools, volumes and disks, and each lookup takes the parent object. It also makes
 * changes: creating and deleting volumes, making a volume bootable and clearing disks.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// Reads and changes a RAID controller's storage objects; the objects call back into it.
    /// </summary>
    public interface IStorageObjectsProvider
    {
        IEnumerable<IController> GetControllers();

        IController GetController(string controllerId);

        /// <summary>
        /// Takes the controller object, so through this interface enclosures are reached only after
        /// a controller has been obtained.
        /// </summary>
        IEnumerable<IEnclosure> GetEnclosures(IController controller);

        IEnclosure GetEnclosure(IController controller, string enclosureId);

        IEnumerable<IStoragePool> GetStoragePools(IEnclosure enclosure);

        IEnumerable<IStorageVolume> GetStorageVolumes(IStoragePool storagePool);

        IEnumerable<IPhysicalDisk> GetDisks(IEnclosure enclosure);

        IStorageVolume CreateStorageVolume(IEnclosure enclosure, string name, ulong capacity, RaidType raidType);

        void DeleteStorageVolume(IStorageVolume storageVolume);

        ControllerStorageSettings GetControllerStorageSettings(IController controller, RaidType raidType);

        void SetStorageVolumeBootable(IStorageVolume storageVolume);

        void StartDiskClearOperation(IPhysicalDisk disk);

        void StopDiskClearOperation(IPhysicalDisk disk);
    }
}
