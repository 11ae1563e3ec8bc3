using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of PluggableDatabase.
    /// </summary>
    public class PluggableDatabaseCollection : Collection<PluggableDatabase>
    {
    }
}
