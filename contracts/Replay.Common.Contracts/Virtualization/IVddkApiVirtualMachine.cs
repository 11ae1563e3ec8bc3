namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A target machine whose disks are reached through the VMware disk library's proxy process.
    /// </summary>
    public interface IVddkApiVirtualMachine : IVirtualMachine
    {
        /// <summary>Closes the library connection and stops the proxy process.</summary>
        void StopVddkApiProxyProcess();

        /// <summary>Makes a new library connection when the old one is gone.</summary>
        void ResetConnection();
    }
}
