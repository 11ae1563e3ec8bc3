namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    using System.Collections.Generic;

    /// <summary>
    /// One section of an INF file with its lines in file order.
    /// </summary>
    public interface IRawInfSection
    {
        string Name { get; }

        IEnumerable<IRawInfLine> Lines { get; }
    }
}
