namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    using System.Threading;

    /// <summary>
    /// A factory for remote process runner.
    /// </summary>
    public interface IRemoteProcessRunnerFactory
    {
        /// <summary>
        /// Creates the specified remote machine.
        /// </summary>
        /// <param name="remoteMachine">The remote machine.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="timeoutInMilliseconds">The timeout in milliseconds.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Process runner.</returns>
        IRemoteProcessRunner Create(string remoteMachine, string userName, string password, int timeoutInMilliseconds, CancellationToken cancellationToken);
    }
}
