/*
 * An ordered list of virtual machine size records, as returned for one location.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    public class WindowsAzureVirtualMachineSizeMetadataCollection : Collection<WindowsAzureVirtualMachineSizeMetadata>
    {
    }
}
