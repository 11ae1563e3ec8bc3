using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleLogFile.
    /// </summary>
    public class OracleLogFileCollection : Collection<OracleLogFile>
    {
    }
}
