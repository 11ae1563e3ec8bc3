/*
 * Pools arrays of one size. Get takes a free array or allocates a new one and wraps it in a
 * PooledBuffer. That buffer's Dispose hands the array back through Return, which keeps it only
 * while the pool holds fewer than the maximum. After the allocator is disposed the pool is gone:
 * Get always allocates and Return drops the array.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Allocates buffers of bufferSize elements as they are asked for. A disposed buffer's array is
    /// kept for reuse, up to maximumFreeBuffers of them; minimumFreeBuffers are allocated at once.
    /// </summary>
    public class AdHocBufferAllocator<T> : IBufferAllocator<T>, IDisposable
    {
        private readonly uint _bufferSize;
        private readonly int _maximumFreeBuffers;
        /// <summary>
        /// This field is not readonly because Dispose sets it to null. Get and Return read it into
        /// a local once, so a Dispose on another thread cannot null it between the check and the
        /// use.
        /// </summary>
        private ConcurrentBag<T[]> _free = new ConcurrentBag<T[]>();

        public AdHocBufferAllocator(uint bufferSize, int minimumFreeBuffers, int maximumFreeBuffers)
        {
            _bufferSize = bufferSize;
            _maximumFreeBuffers = maximumFreeBuffers;
            for (int i = 0; i < minimumFreeBuffers; i++)
            {
                _free.Add(new T[bufferSize]);
            }
        }

        public uint BufferSize => _bufferSize;

        public IBuffer<T> Get()
        {
            var free = _free;
            T[] block;
            if (free == null || !free.TryTake(out block))
            {
                block = new T[_bufferSize];
            }

            // The buffer keeps a reference to this allocator so that its Dispose can return the
            // array.
            return new PooledBuffer(this, block);
        }

        public void Dispose()
        {
            _free = null;
        }

        private void Return(T[] block)
        {
            var free = _free;
            if (free != null && free.Count < _maximumFreeBuffers)
            {
                free.Add(block);
            }
        }

        private sealed class PooledBuffer : IBuffer<T>
        {
            private readonly AdHocBufferAllocator<T> _owner;
            private T[] _block;

            public PooledBuffer(AdHocBufferAllocator<T> owner, T[] block)
            {
                _owner = owner;
                _block = block;
            }

            public T[] Block => _block ?? throw new ObjectDisposedException(nameof(PooledBuffer));

            public uint StartingOffset => 0;

            public uint Length => (uint)Block.Length;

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
                // Exchange makes Dispose idempotent: only the first call returns the array. From
                // then on, Block throws ObjectDisposedException.
                var block = Interlocked.Exchange(ref _block, null);
                if (block != null)
                {
                    _owner.Return(block);
                }
            }
        }
    }
}
