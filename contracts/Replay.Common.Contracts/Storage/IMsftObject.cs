namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// An object of the Windows storage management API (MSFT_* WMI classes).
    /// </summary>
    public interface IMsftObject
    {
        /// <summary>
        /// The WMI path of the management object this one was read from.
        /// </summary>
        string ManagementObjectPath { get; }
    }
}
