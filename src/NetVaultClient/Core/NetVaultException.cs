using System;
using Replay.Common.Contracts.NetVaultClient;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
    /// <summary>
    /// The server answered a request with an error, or with no JSON-RPC answer at all.
    /// </summary>
    public class NetVaultException : Exception
    {
        public NetVaultException(ResultCodes code, string message)
            : base(message)
        {
            Code = code;
        }

        public ResultCodes Code { get; private set; }
    }
}
