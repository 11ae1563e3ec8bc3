/*
 * Presents a caller's array as a buffer whose window is the whole array, from 0 to its length,
 * with bounds-checked copies into any other buffer's window.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A buffer over a whole array the caller supplies; disposing leaves the array to the caller.
    /// </summary>
    public class AdHocBuffer<T> : IBuffer<T>
    {
        public AdHocBuffer(T[] block)
        {
            Block = block ?? throw new ArgumentNullException(nameof(block));
        }

        public T[] Block { get; }

        public uint StartingOffset => 0;

        public uint Length => (uint)Block.Length;

        public void CopyTo(uint length, uint sourceOffset, IBuffer<T> destination, uint destinationOffset)
        {
            // The sums are done in ulong so that a large offset plus a length cannot wrap past
            // uint.MaxValue and slip through the check.
            if ((ulong)sourceOffset + length > Length || (ulong)destinationOffset + length > destination.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // The destination's StartingOffset is added, so the copy lands inside its window and
            // not at the start of its array.
            Array.Copy(Block, StartingOffset + sourceOffset, destination.Block, destination.StartingOffset + destinationOffset, length);
        }

        public void CopyTo(uint length, uint sourceOffset, IBuffer<T> destination)
        {
            CopyTo(length, sourceOffset, destination, 0);
        }

        /// <summary>
        /// Does nothing, because the array stays with whoever supplied it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
