using System;
using System.ServiceProcess;

namespace Replay.Common.Contracts.WindowsServices
{
    /// <summary>
    /// An opened Windows service or driver; disposing closes it.
    /// </summary>
    public interface IWindowsService : IDisposable
    {
        ServiceControllerStatus Status { get; }

        /// <summary>Starts the service unless it runs already.</summary>
        void Start();
    }
}
