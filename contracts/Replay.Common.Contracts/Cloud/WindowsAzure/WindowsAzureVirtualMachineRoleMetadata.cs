/*
 * A virtual machine found in a cloud service: the service and deployment holding it, its name and
 * its endpoints.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureVirtualMachineRoleMetadata
    {
        public string CloudServiceName { get; set; }

        public string DeploymentName { get; set; }

        public string VirtualMachineName { get; set; }

        public WindowsAzureVirtualMachineInputEndpointMetadataCollection InputEndpoints { get; set; }
    }
}
