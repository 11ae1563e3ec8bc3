namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// Where an Azure machine's disks are kept: the blob container of its storage account.
    /// </summary>
    public class VirtualDiskParameters
    {
        public string ContainerName { get; set; }
    }
}
