namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// What one disk export needs of the target: the disk's capacity and the bytes to copy to it.
    /// </summary>
    public interface IVirtualDiskExportInfo
    {
        uint DiskNumber { get; }

        ulong CapacityInBytes { get; }

        ulong BytesToExport { get; }
    }
}
