namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// An adapter's connection state, with the numbers of Win32_NetworkAdapter.NetConnectionStatus
    /// (-1 when unknown).
    /// </summary>
    public enum NetworkConnectionStatus
    {
        unknownConnection = -1,
        disconnected = 0,
        connecting = 1,
        connected = 2,
        disconnecting = 3,
        hardwareNotPresent = 4,
        hardwareDisabled = 5,
        hardwareMalfunction = 6,
        mediaDisconnected = 7,
        authenticating = 8,
        authenticationSucceeded = 9,
        authenticationFailed = 10,
        invalidAddress = 11,
        credentialsRequired = 12
    }
}
