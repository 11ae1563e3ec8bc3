namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A contiguous region of a disk (partition, free space, reserved space), in bytes.
    /// WidthFactor is the share of a drawn disk bar the region takes.
    /// </summary>
    public interface IDiskArea
    {
        ulong Offset { get; }

        ulong Size { get; }

        double WidthFactor { get; set; }
    }
}
