namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    using System;

    using Replay.Common.Contracts.Export;

    /// <summary>
    /// Process running VMProxy component
    /// </summary>
    public interface IVMProxyProcess : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether process is running or not
        /// </summary>
        bool IsAlive { get; }

        /// <summary>
        /// Gets port to which process is bound
        /// </summary>
        int Port { get; }

        /// <summary>
        /// Gets process id
        /// </summary>
        int ProcessId { get; }

        /// <summary>
        /// Gets process description
        /// </summary>
        VMProxyProcessDescription ProxyProcessDescription { get; } 

        /// <summary>
        /// Kill process and wait until done
        /// </summary>
        /// <returns>Returns true if process had been killed, otherwise false</returns>
        bool Kill();

        /// <summary>
        /// Run process
        /// </summary>
        void Run();
    }
}
