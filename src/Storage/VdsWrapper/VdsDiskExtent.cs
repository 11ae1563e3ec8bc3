/*
 * Adapts a VDS DiskExtent to the IVdsDiskExtent interface, exposing each of its values as a
 * read-only property that reads straight from the wrapped extent.
 */
using System;

using Microsoft.Storage.Vds;

namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    internal class VdsDiskExtent : IVdsDiskExtent
    {
        /// <summary>
        /// Assigned only in the constructor; each property forwards to the matching member of this
        /// extent.
        /// </summary>
        private DiskExtent _extent;

        public VdsDiskExtent(DiskExtent extent)
        {
            _extent = extent;
        }

        public Guid DiskId
        {
            get { return _extent.DiskId; }
        }

        public Guid VolumeId
        {
            get { return _extent.VolumeId; }
        }

        public Guid PlexId
        {
            get { return _extent.PlexId; }
        }

        public DiskExtentType Type
        {
            get { return _extent.Type; }
        }

        public UInt64 Offset
        {
            get { return _extent.Offset; }
        }

        public UInt64 Size
        {
            get { return _extent.Size; }
        }

        public UInt32 MemberIndex
        {
            get { return _extent.MemberIndex; }
        }
    }
}
