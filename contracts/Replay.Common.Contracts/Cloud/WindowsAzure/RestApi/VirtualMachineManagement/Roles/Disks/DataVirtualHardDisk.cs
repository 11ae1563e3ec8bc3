/*
 * A data disk of a role: its name, label, caching, logical unit, size in GB and source media link.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks
{
    public class DataVirtualHardDisk
    {
        public string DiskName { get; set; }

        public string DiskLabel { get; set; }

        public VirtualHardDiskHostCaching HostCaching { get; set; }

        public int Lun { get; set; }

        public int LogicalDiskSizeInGb { get; set; }

        public string SourceMediaLink { get; set; }
    }
}
