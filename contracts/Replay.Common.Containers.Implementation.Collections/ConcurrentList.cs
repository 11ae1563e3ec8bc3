using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Replay.Common.Containers.Implementation.Collections
{
    /// <summary>
    /// A list guarded by a reader/writer lock. Add, Remove and Clear take the write lock; enumeration
    /// takes the read lock and yields a snapshot, so the list may change during a foreach. Callers
    /// hold LockForRead/LockForWrite around a lookup and what they do with its result. The lock is
    /// recursive: a write-lock holder may also add, remove, and enumerate.
    /// </summary>
    public class ConcurrentList<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items = new List<T>();
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public void Add(T item)
        {
            using (LockForWrite())
            {
                _items.Add(item);
            }
        }

        public bool Remove(T item)
        {
            using (LockForWrite())
            {
                return _items.Remove(item);
            }
        }

        public void Clear()
        {
            using (LockForWrite())
            {
                _items.Clear();
            }
        }

        public IDisposable LockForRead()
        {
            _lock.EnterReadLock();
            return new Releaser(_lock.ExitReadLock);
        }

        public IDisposable LockForWrite()
        {
            _lock.EnterWriteLock();
            return new Releaser(_lock.ExitWriteLock);
        }

        public IEnumerator<T> GetEnumerator()
        {
            using (LockForRead())
            {
                return new List<T>(_items).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            _lock.Dispose();
        }

        private sealed class Releaser : IDisposable
        {
            private Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _release, null)?.Invoke();
            }
        }
    }
}
