namespace Replay.Common.Contracts.Metadata.Storage.Area
{
    /// <summary>
    /// A region of a disk as the agent's metadata records it: offset and size in bytes, and the
    /// share of a drawn disk bar it takes.
    /// </summary>
    public class AreaMetadata
    {
        public ulong Offset { get; set; }

        public ulong Size { get; set; }

        public double WidthFactor { get; set; }
    }
}
