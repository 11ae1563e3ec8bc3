// Stand-in for Microsoft.Storage.Vds.VolumePlex (IVdsVolumePlex) of the VDS interop library: one
// copy of a volume's data, as disk extents.
using System;
using System.Collections.Generic;

namespace Microsoft.Storage.Vds
{
    public class VolumePlex : IDisposable
    {
        private readonly List<DiskExtent> _extents = new List<DiskExtent>();

        public Guid Id { get; set; } = Guid.NewGuid();

        public DiskExtent[] Extents => _extents.ToArray();

        internal IEnumerable<DiskExtent> ExtentList => _extents;

        internal void Add(DiskExtent extent)
        {
            _extents.Add(extent);
        }

        public void Dispose()
        {
        }
    }
}
