// Stand-in for Microsoft.Storage.Vds.DiskExtent (VDS_DISK_EXTENT) of the VDS interop library: a run
// of a disk, in bytes, and the volume plex it belongs to (empty ids for free or reserved space).
using System;

namespace Microsoft.Storage.Vds
{
    public class DiskExtent
    {
        public Guid DiskId { get; set; }

        public Guid VolumeId { get; set; }

        public Guid PlexId { get; set; }

        public DiskExtentType Type { get; set; }

        public ulong Offset { get; set; }

        public ulong Size { get; set; }

        public uint MemberIndex { get; set; }
    }
}
