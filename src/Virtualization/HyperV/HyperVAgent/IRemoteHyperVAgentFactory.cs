/*
 * Builds a remote Hyper-V agent for a host from its login, port and agent version; the two methods
 * differ only in the name and in the default of shutdownRemoteHyperVAgentOnDispose.
 */
using System;
using System.Threading;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    public interface IRemoteHyperVAgentFactory
    {
        IRemoteHyperVAgent Create(
            string hostName, string userName, string password, uint port, Version hyperVAgentVersion, bool useRandomFolderForAgent,
            CancellationToken cancellationToken, int retryTimeoutInSeconds, bool shutdownRemoteHyperVAgentOnDispose = true);

        /// <summary>
        /// Unlike Create, shutdownRemoteHyperVAgentOnDispose defaults to false here.
        /// </summary>
        IRemoteHyperVAgent CreateForAppliance(
            string hostName, string userName, string password, uint port, Version hyperVAgentVersion, bool useRandomFolderForAgent,
            CancellationToken cancellationToken, int retryTimeoutInSeconds, bool shutdownRemoteHyperVAgentOnDispose = false);
    }
}
