namespace Replay.Common.Contracts.Storage.Win32Api
{
    /// <summary>
    /// One run of a volume on a disk, in bytes.
    /// </summary>
    public interface IDiskExtent
    {
        uint DiskNumber { get; }

        ulong StartingOffset { get; }

        ulong ExtentLength { get; }
    }
}
