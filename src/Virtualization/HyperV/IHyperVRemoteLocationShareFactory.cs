/*
 * Makes a share helper for a remote Hyper-V host from its login, either with an optional WMI
 * wrapper or with a timeout in milliseconds and a cancellation token.
 */
using System.Threading;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public interface IHyperVRemoteLocationShareFactory
    {
        IHyperVRemoteLocationShare Create(string remoteMachine, string userName, string password, IWmiWrapper wmiWrapper = null);

        IHyperVRemoteLocationShare Create(string remoteMachine, string userName, string password, int timeoutInMilliseconds, CancellationToken cancellationToken);
    }
}
