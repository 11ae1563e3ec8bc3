/*
 * Named Collection<NetworkProtocolInfo> type that adds no members of its own.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Sql
{
    public class NetworkProtocolInfoCollection : Collection<NetworkProtocolInfo>
    {
    }
}
