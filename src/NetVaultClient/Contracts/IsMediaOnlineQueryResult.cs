/*
 * Query result that also reports whether media is online.
 */
namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class IsMediaOnlineQueryResult : QueryResult
    {
        public bool IsOnline { get; set; }
    }
}
