using System.Threading;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// The host's services, as the services see it.
    /// </summary>
    public interface IServicesContainer
    {
        /// <summary>Cancelled when the host shuts down.</summary>
        CancellationToken ShutdownCancellationToken { get; }
    }
}
