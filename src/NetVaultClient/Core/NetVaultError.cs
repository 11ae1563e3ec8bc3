/*
 * The error part of a server response, holding a ResultCodes code and a message, with their
 * serialized names fixed by the data contract.
 */
using System.Runtime.Serialization;
using Replay.Common.Contracts.NetVaultClient;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
    [DataContract(Name = "netVaultError", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class NetVaultError
    {
        [DataMember(Name = "code")]
        public ResultCodes Code { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

}
