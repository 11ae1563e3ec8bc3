/*
 * Hands the injected WMI factory, together with the target server, credentials and logging flag,
 * to each new helper, so every helper built here creates its connection through that factory.
 */
namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    using Replay.Common.Contracts.WmiApi;

    /// <summary>
    /// Builds cluster helpers that read the MSCluster WMI provider.
    /// </summary>
    public class WmiWindowsFailoverClusterHelperFactory : IWindowsFailoverClusterHelperFactory
    {
        private readonly IWmiFactory _wmiFactory;

        public WmiWindowsFailoverClusterHelperFactory(IWmiFactory wmiFactory)
        {
            _wmiFactory = wmiFactory;
        }

        public IWindowsFailoverClusterHelper Create(string serverName, string userName, string password, bool logExceptions)
        {
            // Each call builds a new helper, which opens its own WMI connection on first use.
            return new WmiWindowsFailoverClusterHelper(_wmiFactory, serverName, userName, password, logExceptions);
        }
    }
}
