using Replay.Common.Contracts.CollectionDataContracts;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi
{
    /// <summary>
    /// Classic (Service Management) virtual networks of a subscription.
    /// </summary>
    public interface IAzureNetworkManagementClientWrapper
    {
        StringCollection ListAvailableVirtualNetworks();
    }
}
