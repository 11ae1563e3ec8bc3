namespace Replay.Common.Containers.Contracts.Collections
{
    /// <summary>
    /// A fixed number of bits (clusters, sectors), addressed from 0.
    /// </summary>
    public interface IBitmap
    {
        ulong Count { get; }

        bool GetAt(ulong index);

        void SetRange(ulong offset, ulong length, bool value);

        /// <summary>The first set bit at or after index, Count when there is none.</summary>
        ulong GetNextSetBit(ulong index);

        ulong CountSetBits();
    }
}
