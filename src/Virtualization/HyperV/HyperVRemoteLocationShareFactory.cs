using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Contracts.ApplicationId;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    /// <summary>
    /// Builds remote location shares for a Hyper-V host. Every share gets the same injected network
    /// share mapper and application id service; only the WMI wrapper differs per call.
    /// </summary>
    public class HyperVRemoteLocationShareFactory : IHyperVRemoteLocationShareFactory
    {
        private readonly INetworkShareMapper _networkShareMapper;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;
        private readonly IApplicationIdService _applicationIdService;

        public HyperVRemoteLocationShareFactory(IWmiWrapperFactory wmiWrapperFactory, INetworkShareMapper networkShareMapper, IApplicationIdService applicationIdService)
        {
            _networkShareMapper = networkShareMapper;
            _wmiWrapperFactory = wmiWrapperFactory;
            _applicationIdService = applicationIdService;
        }

        /// <summary>
        /// When a wmi wrapper is passed in, the host name and credentials are not used to connect,
        /// so they must describe the same host the wrapper already reaches.
        /// </summary>
        public IHyperVRemoteLocationShare Create(string remoteMachine, string userName, string password, IWmiWrapper wmiWrapper = null)
        {
            // A new wrapper is created only when none is given. The trailing true is passed
            // through to the wrapper factory unchanged.
            wmiWrapper = wmiWrapper ?? _wmiWrapperFactory.Create(remoteMachine, userName, password, true);
            var newHyperVRemoteLocationShare = new HyperVRemoteLocationShare(wmiWrapper, _networkShareMapper, _applicationIdService);

            return newHyperVRemoteLocationShare;
        }

       /// <summary>
       /// creates a new instance of remote location share.
       /// This remote location share uses provided timeout to create wmiconnections for wmi operations to registered host vm through the network.
       /// </summary>
       /// <param name="remoteMachine">hyperv host vm IP address/ logical name</param>
       /// <param name="userName">username of user belonging to hyperv host</param>
       /// <param name="password">password of user belonging to hyperv host</param>
       /// <param name="timeoutInMilliseconds">timeout period to establish a connection to the remote host</param>
       /// <param name="cancellationToken">cancellation token to cancel the pending connection request</param>
       /// <returns>an instance of a new hyperv remote location share object</returns>
        public IHyperVRemoteLocationShare Create(string remoteMachine, string userName, string password, int timeoutInMilliseconds, System.Threading.CancellationToken cancellationToken)
        {
            // Unlike the other overload, this always opens a new wrapper and cannot reuse an
            // existing one.
            var wmiWrapper = _wmiWrapperFactory.Create(remoteMachine, userName, password, timeoutInMilliseconds, cancellationToken);
            var newHyperVRemoteLocationShare = new HyperVRemoteLocationShare(wmiWrapper, _networkShareMapper, _applicationIdService);

            return newHyperVRemoteLocationShare;
        }
    }
}
