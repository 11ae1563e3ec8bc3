using Replay.Common.Implementation.Cluster.FailoverCluster;

namespace Replay.Common.Implementation.Metadata.Exchange
{
    /// <summary>
    /// Class represents a factory of <see cref="IVirtualExchangeServerHelper"/>
    /// </summary>
    public class WmiVirtualExchangeServerHelperFactory : IVirtualExchangeServerHelperFactory
    {
        /// <summary>
        /// Reference to a factory of <see cref="IWindowsFailoverClusterHelper"/>
        /// </summary>
        private readonly IWindowsFailoverClusterHelperFactory _helperFactory;

        /// <summary>
        /// Initializes a new instance of <see cref="WmiVirtualExchangeServerHelperFactory"/>
        /// </summary>
        /// <param name="helperFactory">
        /// Reference to a factory of <see cref="IWindowsFailoverClusterHelper"/>
        /// </param>
        public WmiVirtualExchangeServerHelperFactory(IWindowsFailoverClusterHelperFactory helperFactory)
        {
            _helperFactory = helperFactory;
        }

        /// <summary>
        /// Creates <see cref="IVirtualExchangeServerHelper"/>
        /// </summary>
        /// <param name="serverName">
        /// Name of the server
        /// </param>
        /// <param name="userName">
        /// Name of the user
        /// </param>
        /// <param name="password">
        /// Password of the user
        /// </param>
        public IVirtualExchangeServerHelper Create(string serverName, string userName, string password)
        {
            // The trailing true is passed unchanged to the cluster helper factory; every helper
            // made here shares the same server name and credentials given to this call.
            return new VirtualExchangeServerHelper(_helperFactory.Create(serverName, userName, password, true));
        }
    }
}
