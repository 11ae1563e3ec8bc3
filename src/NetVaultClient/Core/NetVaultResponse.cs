/*
 * Generic response envelope holding the version, the id, an Error part and a Result of type T.
 */
namespace Replay.Common.Implementation.NetVaultClient.Core
{
    public class NetVaultResponse<T>
    {
        public string JsonRpc { get; set; }

        public int Id { get; set; }

        public NetVaultError Error { get; set; }

        public T Result { get; set; }
    }
}
