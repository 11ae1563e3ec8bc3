namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// The "code" of a JSON-RPC error answered by the NetVault server. The numbers of the server's
    /// own codes are unknown: MethodNotFound and InternalError are JSON-RPC 2.0's, AccessDenied is
    /// taken from its range for server errors.
    /// </summary>
    public enum ResultCodes
    {
        AccessDenied = -32001,
        MethodNotFound = -32601,
        InternalError = -32603
    }
}
