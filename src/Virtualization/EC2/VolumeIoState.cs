namespace Replay.Common.Implementation.Virtualization.EC2
{
    /// <summary>
    /// Whether an EBS disk's device is open, and for reading or writing.
    /// </summary>
    public enum VolumeIoState
    {
        Closed,
        OpenForRead,
        OpenForWrite
    }
}
