namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A run of volume clusters and the disk sector where it starts.
    /// </summary>
    public class LogicalToPhysicalMapping
    {
        public uint DiskNumber { get; set; }

        public ulong LogicalClusterOffset { get; set; }

        public ulong LogicalClusterLength { get; set; }

        public ulong PhysicalSectorOffset { get; set; }
    }
}
