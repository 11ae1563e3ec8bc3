/*
 * An endpoint of a virtual machine, by name and public port.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureVirtualMachineInputEndpointMetadata
    {
        public string EndpointName { get; set; }

        public int PublicPort { get; set; }
    }
}
