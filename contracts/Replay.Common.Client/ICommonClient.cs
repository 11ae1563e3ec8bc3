namespace Replay.Common.Client
{
    /// <summary>
    /// A client of one service address: its timeouts and the management interfaces it offers.
    /// </summary>
    public interface ICommonClient
    {
        TimeoutSettings TimeoutSettings { get; }

        /// <summary>The disk library management of a VMware proxy process.</summary>
        IVddkApiManagementCommonClient VddkApiManagement { get; }
    }
}
