// Stand-in for Microsoft.Storage.Vds.Collection<T> of the VDS interop library: a disposable list of
// VDS objects, here a snapshot of the in-memory service's list taken when it is read.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Storage.Vds
{
    public class Collection<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> _items;

        public Collection(IEnumerable<T> items)
        {
            _items = items.ToList();
        }

        public int Count => _items.Count;

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }
}
