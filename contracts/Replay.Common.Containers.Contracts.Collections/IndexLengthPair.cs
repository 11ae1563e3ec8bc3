namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A run of Length units from Index on.
    /// </summary>
    public struct IndexLengthPair
    {
        public ulong Index { get; set; }

        public ulong Length { get; set; }

        public override string ToString()
        {
            return Index + "+" + Length;
        }
    }
}
