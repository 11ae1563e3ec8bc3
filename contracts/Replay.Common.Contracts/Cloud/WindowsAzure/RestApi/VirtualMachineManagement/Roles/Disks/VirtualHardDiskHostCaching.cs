/*
 * How the host caches a disk's reads and writes.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks
{
    public enum VirtualHardDiskHostCaching
    {
        None,
        ReadOnly,
        ReadWrite
    }
}
