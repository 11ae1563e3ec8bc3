/*
 * An ordered list of a virtual machine's endpoint records.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class WindowsAzureVirtualMachineInputEndpointMetadataCollection : Collection<WindowsAzureVirtualMachineInputEndpointMetadata>
    {
    }
}
