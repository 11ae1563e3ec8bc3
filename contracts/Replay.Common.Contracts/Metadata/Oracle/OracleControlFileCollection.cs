using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleControlFile.
    /// </summary>
    public class OracleControlFileCollection : Collection<OracleControlFile>
    {
    }
}
