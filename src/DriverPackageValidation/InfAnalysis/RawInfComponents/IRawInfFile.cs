namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An INF file read into its sections; the owner disposes it.
    /// </summary>
    public interface IRawInfFile : IDisposable
    {
        IEnumerable<IRawInfSection> Sections { get; }
    }
}
