namespace Replay.Common.Contracts.NetVaultClient
{
    /// <summary>
    /// Status of a library or drive as the server names it.
    /// </summary>
    public enum DeviceStatus
    {
        Unknown = 0,
        Online = 1,
        Offline = 2
    }
}
