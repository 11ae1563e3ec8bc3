namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// The space a virtual machine takes on one datastore.
    /// </summary>
    public class EsxUsageOnDatastoreInfo
    {
        public string DatastoreId { get; set; }

        public ulong VirtualMachineSize { get; set; }
    }
}
