namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// How a logical volume segment lays its extents out.
    /// </summary>
    public enum LogicalVolumeSegmentType
    {
        Linear,
        Striped
    }
}
