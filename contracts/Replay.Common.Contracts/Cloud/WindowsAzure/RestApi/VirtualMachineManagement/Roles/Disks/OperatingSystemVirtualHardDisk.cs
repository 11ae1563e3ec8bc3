/*
 * The system disk of a role: name, label, caching, operating system, and the media link or image
 * name it comes from.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks
{
    public class OperatingSystemVirtualHardDisk
    {
        public string DiskName { get; set; }

        public string DiskLabel { get; set; }

        public VirtualHardDiskHostCaching HostCaching { get; set; }

        public OperatingSystemType OperatingSystem { get; set; }

        public string SourceMediaLink { get; set; }

        public string SourceImageName { get; set; }
    }
}
