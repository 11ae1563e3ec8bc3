namespace Replay.Common.Contracts.Storage.Win32Api
{
    /// <summary>
    /// A byte offset on one disk.
    /// </summary>
    public class VolumePhysicalOffset
    {
        public uint DiskNumber { get; set; }

        public ulong Offset { get; set; }
    }
}
