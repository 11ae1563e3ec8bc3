namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A run of Length units (bits, clusters, blocks) from Index on.
    /// </summary>
    public class IndexLengthPair
    {
        public ulong Index { get; set; }

        public ulong Length { get; set; }
    }
}
