namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi
{
    /// <summary>
    /// A subscription's core and cloud service quotas and how much of them is in use.
    /// </summary>
    public class AzureSubscriptionUsageInfo
    {
        public int MaxCoreCount { get; set; }

        public int CurrentCoreCount { get; set; }

        public int MaxCloudServices { get; set; }

        public int CurrentCloudServices { get; set; }

        /// <summary>
        /// The cores the subscription may still use.
        /// </summary>
        public int AvailableCoreCount => MaxCoreCount - CurrentCoreCount;
    }
}
