namespace Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration
{
    /// <summary>
    /// A RAID virtual disk the appliance provisioned, and where its volume is mounted.
    /// </summary>
    public class ProvisioningVolume
    {
        public string StorageVolumeName { get; set; }

        public string StorageVolumeId { get; set; }

        public string DeviceId { get; set; }

        public string ControllerId { get; set; }

        public string MountPoint { get; set; }
    }
}
