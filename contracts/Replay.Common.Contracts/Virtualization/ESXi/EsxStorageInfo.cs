namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// The space a virtual machine takes on its datastores, as of Timestamp.
    /// </summary>
    public class EsxStorageInfo
    {
        public System.DateTime Timestamp { get; set; }

        public EsxUsageOnDatastoreInfoCollection UsageOnDatastores { get; set; }
    }
}
