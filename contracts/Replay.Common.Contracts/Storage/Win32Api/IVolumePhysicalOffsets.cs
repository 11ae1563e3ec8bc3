using System.Collections.Generic;

namespace Replay.Common.Contracts.Storage.Win32Api
{
    /// <summary>
    /// Where one volume offset lies on the volume's disks (several for a mirror).
    /// </summary>
    public interface IVolumePhysicalOffsets
    {
        IList<VolumePhysicalOffset> PhysicalOffsets { get; }
    }
}
