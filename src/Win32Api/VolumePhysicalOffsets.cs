namespace Replay.Common.Implementation.Win32Api
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.Storage.Win32Api;

    /// <summary>
    /// The disk offsets of one volume offset as IOCTL_VOLUME_LOGICAL_TO_PHYSICAL gave them.
    /// </summary>
    public class VolumePhysicalOffsets : IVolumePhysicalOffsets
    {
        public VolumePhysicalOffsets(IList<VolumePhysicalOffset> physicalOffsets)
        {
            PhysicalOffsets = physicalOffsets;
        }

        public IList<VolumePhysicalOffset> PhysicalOffsets { get; }
    }
}
