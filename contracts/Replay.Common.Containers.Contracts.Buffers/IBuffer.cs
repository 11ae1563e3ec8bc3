using System;

namespace Replay.Common.Containers.Contracts.Buffers
{
    /// <summary>
    /// A window of Length elements of Block, starting at StartingOffset.
    /// </summary>
    public interface IBuffer<T> : IDisposable
    {
        T[] Block { get; }

        uint StartingOffset { get; }

        uint Length { get; }

        /// <summary>
        /// Copies length elements from sourceOffset of this buffer to destinationOffset of
        /// destination (both relative to the buffers' windows).
        /// </summary>
        void CopyTo(uint length, uint sourceOffset, IBuffer<T> destination, uint destinationOffset);

        /// <summary>
        /// Copies length elements from sourceOffset of this buffer to the start of destination.
        /// </summary>
        void CopyTo(uint length, uint sourceOffset, IBuffer<T> destination);
    }
}
