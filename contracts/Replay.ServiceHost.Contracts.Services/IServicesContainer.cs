using System.Threading;

namespace Replay.ServiceHost.Contracts.Services
{
    /// <summary>
    /// The host's services; its token is cancelled when the host shuts down.
    /// </summary>
    public interface IServicesContainer
    {
        CancellationToken ShutdownCancellationToken { get; }
    }
}
