using System.Collections.Generic;

namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// An LVM logical volume and the Windows volume GUID name the agent gives it.
    /// </summary>
    public class LogicalVolume
    {
        public string WindowsGuidName { get; set; }

        public List<LogicalVolumeSegment> Segments { get; set; } = new List<LogicalVolumeSegment>();
    }
}
