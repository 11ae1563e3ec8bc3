/*
 * Wraps a VDS volume plex, builds one extent wrapper per extent in the constructor and exposes
 * them as a read-only view. Dispose empties the extent list and then disposes the plex and drops
 * it.
 */
using System;
using System.Collections.Generic;

using Microsoft.Storage.Vds;

#nullable enable

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    internal class VdsVolumePlex : IVdsVolumePlex
    {
        private VolumePlex? _plex;
        private readonly List<IVdsDiskExtent> _extents = new List<IVdsDiskExtent>();

        public VdsVolumePlex(VolumePlex plex)
        {
            _plex = plex;

            BuildDiskExtentList();
        }

        ~VdsVolumePlex()
        {
            Dispose(false);
        }

        public Guid Id
        {
            // Reads the plex, so it is valid only before Dispose.
            get { return _plex!.Id; }
        }

        public ICollection<IVdsDiskExtent> Extents
        {
            get { return _extents.AsReadOnly(); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Extent wrappers are removed from the list here rather than disposed one by one.
                _extents.Clear();

                if (_plex != null)
                {
                    _plex.Dispose();
                    _plex = null;
                }
            }
        }

        private void BuildDiskExtentList()
        {
            // Empties the list first, so a rebuild never keeps stale wrappers.
            _extents.Clear();

            foreach (DiskExtent diskExtent in _plex!.Extents)
            {
                _extents.Add(new VdsDiskExtent(diskExtent));
            }
        }
    }
}
