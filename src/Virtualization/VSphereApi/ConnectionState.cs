namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// ESX server connection state.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Server is connected.
        /// </summary>
        Connected = 0,

        /// <summary>
        /// Server is disconnected.
        /// </summary>
        Disconnected = 1
    }
}
