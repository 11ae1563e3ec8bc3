namespace Replay.Common.Contracts.Metadata.Storage.Pbm
{
    /// <summary>
    /// The storage policy a virtual machine ("vm-42") or one of its disks ("vm-42:2000", the VM
    /// and the disk's device key) is associated with.
    /// </summary>
    public class PbmObjectStorageProfile
    {
        public string ObjectId { get; set; }

        public string ProfileId { get; set; }
    }
}
