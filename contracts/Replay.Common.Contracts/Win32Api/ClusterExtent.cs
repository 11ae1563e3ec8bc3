namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A run of clusters of a volume.
    /// </summary>
    public class ClusterExtent
    {
        public ulong ClusterOffset { get; set; }

        public ulong ClusterLength { get; set; }
    }
}
