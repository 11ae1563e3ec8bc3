using System;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement
{
    /// <summary>
    /// Why a virtual machine size may not fit: more cores than the subscription has free, a size
    /// for premium (high performance) storage, a size the location does not offer.
    /// </summary>
    [Flags]
    public enum VirtualMachineSizeAvailabilityFlags
    {
        None = 0,
        LimitedCapacity = 1,
        HighPerformanceStorage = 2,
        NotAvailableInLocation = 4
    }
}
