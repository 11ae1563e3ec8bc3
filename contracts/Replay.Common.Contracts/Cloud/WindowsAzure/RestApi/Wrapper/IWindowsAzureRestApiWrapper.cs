using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Wrapper
{
    /// <summary>
    /// The classic management REST calls: role sizes with their availability, subscription usage.
    /// </summary>
    public interface IWindowsAzureRestApiWrapper
    {
        WindowsAzureVirtualMachineSizeMetadataCollection ListVirtualMachineRoleSizes(string location);

        AzureSubscriptionUsageInfo GetAzureSubscriptionUsageInfo();
    }
}
