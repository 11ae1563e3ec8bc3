using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage.Pbm;
using Replay.Common.Contracts.Virtualization.ESXi;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// The virtual disk and storage policy parts of the configuration helpers.
    /// </summary>
    public partial class EsxVirtualMachineConfiguration
    {
        /// <summary>
        /// Creates the spec that adds a disk on the controller's unit: a new disk file when
        /// <paramref name="createFile"/> is set, otherwise the existing file at the path.
        /// </summary>
        /// <param name="diskPath">The datastore path of the disk file, e.g. "[ds1]vm1/disk1.vmdk".</param>
        /// <param name="controllerKey">The key of the controller.</param>
        /// <param name="bytes">The disk's size; whole KB are given to the server.</param>
        /// <param name="unitNumber">The unit on the controller.</param>
        /// <param name="preallocate">Thick provisioning with all sectors zeroed when set; thin otherwise.</param>
        /// <param name="createFile">Whether the disk file is created.</param>
        /// <param name="storageProfileId">The storage policy of the disk: none for null, the empty
        /// policy for an empty id.</param>
        /// <returns>The device spec.</returns>
        private static VirtualDeviceConfigSpec CreateVirtualDisk(string diskPath, int controllerKey, ulong bytes, int unitNumber, bool preallocate, bool createFile, string storageProfileId)
        {
            var backing = new VirtualDiskFlatVer2BackingInfo
            {
                fileName = diskPath,
                diskMode = "persistent",
                thinProvisioned = !preallocate,
                thinProvisionedSpecified = true,
                eagerlyScrub = preallocate,
                eagerlyScrubSpecified = preallocate
            };

            var disk = new VirtualDisk
            {
                backing = backing,
                key = -1,
                controllerKey = controllerKey,
                controllerKeySpecified = true,
                unitNumber = unitNumber,
                unitNumberSpecified = true,
                capacityInKB = (long)(bytes / 1024)
            };

            VirtualDeviceConfigSpec spec = AddDeviceSpec(disk);
            if (createFile)
            {
                spec.fileOperation = VirtualDeviceConfigSpecFileOperation.create;
                spec.fileOperationSpecified = true;
            }

            if (storageProfileId != null)
            {
                spec.profile = new[] { CreateProfileSpec(storageProfileId) };
            }

            return spec;
        }

        /// <summary>
        /// Puts a new machine under the location's storage policy, when it names one.
        /// </summary>
        private static void SetVirtualMachineStorageProfile(VirtualMachineConfigSpec spec, EsxVirtualMachineLocation location)
        {
            if (!string.IsNullOrEmpty(location.StorageProfileId))
            {
                spec.vmProfile = new[] { CreateProfileSpec(location.StorageProfileId) };
            }
        }

        /// <summary>
        /// Creates the spec that puts a machine and its disks under the given policies: the entry
        /// without a disk part ("vm-42") for the machine, "vm-42:2000" for the disk with key 2000.
        /// Disks without an entry are left as they are.
        /// </summary>
        public static VirtualMachineConfigSpec CreateVirtualMachineStorageProfileConfigSpec(PbmObjectStorageProfileCollection storageProfiles, IEnumerable<VirtualDisk> virtualDisks)
        {
            var spec = new VirtualMachineConfigSpec();
            PbmObjectStorageProfile machineProfile = storageProfiles.FirstOrDefault(p => p.ObjectId != null && !p.ObjectId.Contains(":"));
            if (machineProfile != null)
            {
                spec.vmProfile = new[] { CreateProfileSpec(machineProfile.ProfileId) };
            }

            var deviceChanges = new List<VirtualDeviceConfigSpec>();
            foreach (VirtualDisk disk in virtualDisks)
            {
                PbmObjectStorageProfile diskProfile = storageProfiles.FirstOrDefault(p => p.ObjectId != null && p.ObjectId.EndsWith(":" + disk.key, System.StringComparison.Ordinal));
                if (diskProfile != null)
                {
                    VirtualDeviceConfigSpec change = EditDeviceSpec(disk);
                    change.profile = new[] { CreateProfileSpec(diskProfile.ProfileId) };
                    deviceChanges.Add(change);
                }
            }

            spec.deviceChange = deviceChanges.ToArray();
            return spec;
        }

        private static VirtualMachineProfileSpec CreateProfileSpec(string storageProfileId)
        {
            return storageProfileId.Length == 0
                ? (VirtualMachineProfileSpec)new VirtualMachineEmptyProfileSpec()
                : new VirtualMachineDefinedProfileSpec { profileId = storageProfileId };
        }
    }
}
