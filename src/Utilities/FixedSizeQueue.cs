/*
 * A bounded first-in-first-out queue: every member locks one private object around a standard
 * Queue, and Enqueue drops the oldest items once the count exceeds the capacity. Enumeration walks
 * a copy, so callers can iterate while other threads change the queue.
 */
using System.Collections;
using System.Collections.Generic;

namespace Replay.Common.Implementation.Utilities
{
    /// <summary>
    /// A queue that has a fized size and will postion out the oldest elements when added more than its allocated size.
    /// </summary>
    public class FixedSizeQueue<T> : IEnumerable<T>
    {
        private readonly Queue<T> _internalQueue = new Queue<T>();
        private readonly object _lock = new object();
        /// <summary>
        /// Not validated; with a capacity of 0 every enqueued item is dropped at once.
        /// </summary>
        private readonly int _capacity;

        public FixedSizeQueue(int capacity)
        {
            _capacity = capacity;
        }

        public int Count
        {
            get
            {
                lock (_lock)
                {
                    return _internalQueue.Count;
                }
            }
        }

        public void Enqueue(T item)
        {
            lock (_lock)
            {
                _internalQueue.Enqueue(item);

                // Positioning out
                while (_internalQueue.Count > _capacity)
                {
                    // Example: capacity 3 holding a, b, c; enqueuing d makes four, so a is
                    // removed, leaving b, c, d.
                    _internalQueue.Dequeue();
                }
            }
        }

        public T Dequeue()
        {
            lock (_lock)
            {
                // Throws InvalidOperationException when the queue is empty, as Queue does.
                return _internalQueue.Dequeue();
            }
        }

        public T Peek()
        {
            lock (_lock)
            {
                return _internalQueue.Peek();
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _internalQueue.Clear();
            }
        }

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            lock (_lock)
            {
                // Copying under the lock gives a fixed snapshot that later changes cannot
                // invalidate.
                return new List<T>(_internalQueue).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
