namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System.Collections.Generic;

    /// <summary>
    /// A [SourceDisksNames] section, plain or platform-decorated.
    /// </summary>
    public interface IInfSectionSourceDiskNames
    {
        string Name { get; }

        IEnumerable<ISourceDisk> SourceDisks { get; }
    }
}
