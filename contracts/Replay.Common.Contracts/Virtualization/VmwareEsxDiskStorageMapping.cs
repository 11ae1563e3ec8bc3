namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where one disk of a machine exported to ESXi goes.
    /// </summary>
    public class VmwareEsxDiskStorageMapping
    {
        public uint DiskNumber { get; set; }

        public string DatastoreId { get; set; }

        public string StorageProfileId { get; set; }
    }
}
