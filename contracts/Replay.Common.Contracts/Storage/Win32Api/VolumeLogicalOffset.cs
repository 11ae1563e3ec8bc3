namespace Replay.Common.Contracts.Storage.Win32Api
{
    /// <summary>
    /// A byte offset from the start of a volume.
    /// </summary>
    public class VolumeLogicalOffset
    {
        public ulong LogicalOffset { get; set; }
    }
}
