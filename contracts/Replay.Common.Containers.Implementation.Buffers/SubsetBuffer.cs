/*
 * Narrows another buffer to a sub-window that shares its array. The constructor checks that the
 * sub-range fits and stores an absolute StartingOffset, so copies through BufferCopy go straight
 * into the shared array.
 */
using System;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// A window of length elements of another buffer, from offset (relative to that buffer's
    /// window) on. Disposing disposes the other buffer only when ownsBuffer is set.
    /// </summary>
    public class SubsetBuffer<T> : IBuffer<T>
    {
        private readonly IBuffer<T> _buffer;
        private readonly bool _ownsBuffer;

        public SubsetBuffer(IBuffer<T> buffer, uint offset, uint length, bool ownsBuffer)
        {
            // The check is done in ulong so that offset plus length cannot wrap. offset equal to
            // the parent's length is allowed only with length 0.
            if ((ulong)offset + length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(length));
            }

            _buffer = buffer;
            _ownsBuffer = ownsBuffer;
            // Offsets add up through nesting: a parent starting at 100 with offset 20 gives 120,
            // and a subset of that subset adds its own offset again.
            StartingOffset = buffer.StartingOffset + offset;
            Length = length;
        }

        public T[] Block => _buffer.Block;

        public uint StartingOffset { get; }

        public uint Length { get; }

        public void CopyTo(uint length, uint sourceOffset, IBuffer<T> destination, uint destinationOffset)
        {
            BufferCopy.Copy(this, length, sourceOffset, destination, destinationOffset);
        }

        public void CopyTo(uint length, uint sourceOffset, IBuffer<T> destination)
        {
            CopyTo(length, sourceOffset, destination, 0);
        }

        public void Dispose()
        {
            // When the subset does not own the parent, disposing it leaves the parent to whoever
            // created it.
            if (_ownsBuffer)
            {
                _buffer.Dispose();
            }
        }
    }
}
