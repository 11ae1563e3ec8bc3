/*
 * Describes one virtual machine size in a location: its name, cores, memory, data disk count and
 * the reasons it may not fit.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    public class WindowsAzureVirtualMachineSizeMetadata
    {
        public string Name { get; set; }

        public uint NumberOfCores { get; set; }

        public ulong AvailableMemoryInMegabytes { get; set; }

        public uint NumberOfDataDisks { get; set; }

        public VirtualMachineSizeAvailabilityFlags VirtualMachineSizeAvailabilityFlags { get; set; }
    }
}
