using System.Collections.Generic;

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

        /// <summary>The runs of set bits, in order.</summary>
        IEnumerable<IndexLengthPair> EnumerateExtents();

        /// <summary>The runs of set bits, in order, each cut into pieces of at most maxLength bits.</summary>
        IEnumerable<IndexLengthPair> EnumerateExtents(ulong maxLength);

        /// <summary>EnumerateExtents(maxLength), taken at once.</summary>
        ICollection<IndexLengthPair> GetExtents(ulong maxLength);

        /// <summary>
        /// The same set bytes in bits of another size: a bit of toUnitSize bytes is set when any
        /// byte it covers is set here (a bit here covers fromUnitSize bytes).
        /// </summary>
        IBitmap TranslateUnits(ulong fromUnitSize, ulong toUnitSize);
    }
}
