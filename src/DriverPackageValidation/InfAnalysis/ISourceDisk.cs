namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// One disk line of a [SourceDisksNames] section.
    /// </summary>
    public interface ISourceDisk
    {
        int DiskId { get; }

        string Description { get; }

        string Path { get; }
    }
}
