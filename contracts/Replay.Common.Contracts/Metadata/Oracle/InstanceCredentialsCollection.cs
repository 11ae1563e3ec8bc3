using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of InstanceCredentials.
    /// </summary>
    public class InstanceCredentialsCollection : Collection<InstanceCredentials>
    {
    }
}
