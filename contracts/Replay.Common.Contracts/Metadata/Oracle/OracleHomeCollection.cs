using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleHome.
    /// </summary>
    public class OracleHomeCollection : Collection<OracleHome>
    {
    }
}
