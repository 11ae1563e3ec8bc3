namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// What a target machine's storage controller is for: its regular disks, or disks swapped in
    /// and out while the machine runs.
    /// </summary>
    public enum StorageRole
    {
        Regular,
        HotSwap
    }
}
