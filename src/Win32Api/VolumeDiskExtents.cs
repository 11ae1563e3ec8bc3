namespace Replay.Common.Implementation.Win32Api
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.Storage.Win32Api;

    /// <summary>
    /// The disk runs of one volume as IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS gave them.
    /// </summary>
    public class VolumeDiskExtents : IVolumeDiskExtents
    {
        public VolumeDiskExtents(IList<IDiskExtent> diskExtents)
        {
            DiskExtents = diskExtents;
        }

        public IList<IDiskExtent> DiskExtents { get; }
    }
}
