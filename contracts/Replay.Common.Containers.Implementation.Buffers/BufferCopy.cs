/*
 * Copies a range between two buffers' windows. Both ranges are checked with ulong sums so that
 * large offsets cannot wrap, and each window offset is turned into an array index by adding that
 * buffer's StartingOffset.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// The copy between two buffers' windows that the buffer classes share.
    /// </summary>
    internal static class BufferCopy
    {
        public static void Copy<T>(IBuffer<T> source, uint length, uint sourceOffset, IBuffer<T> destination, uint destinationOffset)
        {
            if ((ulong)sourceOffset + length > source.Length || (ulong)destinationOffset + length > destination.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            // Example: a source window starting at 100 with sourceOffset 8 reads from array index
            // 108.
            Array.Copy(source.Block, source.StartingOffset + sourceOffset, destination.Block, destination.StartingOffset + destinationOffset, length);
        }
    }
}
