namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// One file line of a [SourceDisksFiles] section.
    /// </summary>
    public interface ISourceDiskFile
    {
        string Name { get; }

        int DiskId { get; }

        string Subdirectory { get; }

        bool? IsBinary { get; }

        PeFilePlatform Platform { get; }
    }
}
