using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleArchiveLogFile.
    /// </summary>
    public class OracleArchiveLogFileCollection : Collection<OracleArchiveLogFile>
    {
    }
}
