using Replay.Common.Contracts.Metadata.Sql.Base;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// A SQL Server instance as its service shows it: name, release, state and install folder.
    /// </summary>
    public class InstanceSummary : InstanceBase
    {
    }
}
