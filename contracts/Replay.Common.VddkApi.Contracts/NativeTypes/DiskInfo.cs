namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// VixDiskLibInfo; the capacity is in 512-byte sectors.
    /// </summary>
    public class DiskInfo
    {
        public ulong Capacity { get; set; }
    }
}
