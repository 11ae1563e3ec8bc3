/*
 * The operating system family of a role's system disk.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks
{
    public enum OperatingSystemType
    {
        Windows,
        Linux
    }
}
