namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// The files of a [SourceDisksFiles] section for one platform.
    /// </summary>
    public interface IInfSectionSourceDiskFiles
    {
        string Name { get; }

        IEnumerable<ISourceDiskFile> SourceDiskFiles { get; }

        PeFilePlatform Platform { get; }
    }
}
