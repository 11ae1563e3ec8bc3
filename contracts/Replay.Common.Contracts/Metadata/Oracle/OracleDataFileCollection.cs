using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleDataFile.
    /// </summary>
    public class OracleDataFileCollection : Collection<OracleDataFile>
    {
    }
}
