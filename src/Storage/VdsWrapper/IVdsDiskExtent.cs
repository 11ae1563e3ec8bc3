/*
 * Describes one contiguous extent on a disk. It ties the byte range given by Offset and Size to
 * its disk, volume and plex ids, with an extent type and member index.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;
    using Microsoft.Storage.Vds;

    public interface IVdsDiskExtent
    {
        Guid DiskId { get; }
        Guid VolumeId { get; }
        Guid PlexId { get; }
        DiskExtentType Type { get; }
        ulong Offset { get; }
        ulong Size { get; }
        uint MemberIndex { get; }
    }
}
