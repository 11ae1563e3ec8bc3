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

        /// <summary>
        /// The bitmap with units of newUnitSize instead of currentUnitSize (both in bytes): a new
        /// bit is set where any of the bytes it covers is set here.
        /// </summary>
        IBitmap TranslateUnits(ulong currentUnitSize, ulong newUnitSize);
    }
}
