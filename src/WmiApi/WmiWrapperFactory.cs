/*
 * Builds IWmiWrapper objects. Every public Create overload obtains one IWmi connection from
 * IWmiFactory with its own arguments, then passes it to a private builder that puts the services,
 * environment, share and user-account helpers on top of that connection. Only the overload with a
 * retry count and wait time yields a RetriableWmiWrapper; all others yield a plain WmiWrapper. The
 * root-path overloads that take no authentication level ask for AuthenticationLevel.Default.
 */
using System;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Contracts.WmiApi.UserAccounts;
using Replay.Common.Implementation.WmiApi.Environment;
using Replay.Common.Implementation.WmiApi.Services;
using Replay.Common.Implementation.WmiApi.Share;
using Replay.Common.Implementation.WmiApi.UserAccounts;

namespace Replay.Common.Implementation.WmiApi
{
    public class WmiWrapperFactory : IWmiWrapperFactory
    {
        private readonly IWmiFactory _wmiFactory;

        public WmiWrapperFactory(IWmiFactory wmiFactory)
        {
            _wmiFactory = wmiFactory;
        }

        public IWmiWrapper Create(string rootPath)
        {
            var wmi = _wmiFactory.Create(rootPath, System.Management.AuthenticationLevel.Default);
            return Create(wmi);
        }

        /// <summary>
        /// Retry settings are not given to the IWmi; they go only to the RetriableWmiWrapper.
        /// </summary>
        public IWmiWrapper Create(string rootPath, uint retryCount, TimeSpan retryWaitTimeout)
        {
            var wmi = _wmiFactory.Create(rootPath, System.Management.AuthenticationLevel.Default);
            return Create(wmi, retryCount, retryWaitTimeout);
        }

        public IWmiWrapper Create(string rootPath, System.Management.AuthenticationLevel authenticationLevel)
        {
            var wmi = _wmiFactory.Create(rootPath, authenticationLevel);
            return Create(wmi);
        }

        /// <summary>
        /// logExceptions is forwarded to the factory; the wrapper itself never sees it.
        /// </summary>
        public IWmiWrapper Create(string remoteHost, string userName, string password, bool logExceptions = true)
        {
            var wmi = _wmiFactory.Create(remoteHost, userName, password, logExceptions);
            return Create(wmi);
        }

        /// <summary>
        /// The timeout and cancellation token are handed to the factory unchanged.
        /// </summary>
        public IWmiWrapper Create(string remoteHost, string userName, string password, int timeoutInMilliseconds, System.Threading.CancellationToken cancellationToken)
        {
            var wmi = _wmiFactory.Create(remoteHost, userName, password, timeoutInMilliseconds, cancellationToken);
            return Create(wmi);
        }

        public IWmiWrapper Create(string remoteHost, string userName, string password, string rootPath, System.Management.AuthenticationLevel authenticationLevel)
        {
            var wmi = _wmiFactory.Create(remoteHost, userName, password, rootPath, authenticationLevel);
            return Create(wmi);
        }

        public IWmiWrapper Create()
        {
            var wmi = _wmiFactory.Create();
            return Create(wmi);
        }

        /// <summary>
        /// All five objects share the one IWmi, and WmiShare gets the same WmiEnvironment instance
        /// the wrapper exposes, so its group check runs over that connection too.
        /// </summary>
        private static IWmiWrapper Create(IWmi wmi)
        {
            var wmiServices = new WmiServices(wmi);
            var wmiEnvironment = new WmiEnvironment(wmi);
            var wmiShare = new WmiShare(wmi, wmiEnvironment);
            var wmiUserAccounts = new WmiUserAccounts(wmi);
            var wmiWrapper = new WmiWrapper(wmi, wmiShare, wmiEnvironment, wmiServices, wmiUserAccounts);

            return wmiWrapper;
        }

        /// <summary>
        /// Same assembly as the plain builder; only the wrapper type and the retry settings it
        /// receives differ.
        /// </summary>
        private static IWmiWrapper Create(IWmi wmi, uint retryCount, TimeSpan retryWaitTimeout)
        {
            var wmiServices = new WmiServices(wmi);
            var wmiEnvironment = new WmiEnvironment(wmi);
            var wmiShare = new WmiShare(wmi, wmiEnvironment);
            var wmiUserAccounts = new WmiUserAccounts(wmi);
            var wmiWrapper = new RetriableWmiWrapper(wmi, wmiShare, wmiEnvironment, wmiServices, wmiUserAccounts, 
                retryCount, retryWaitTimeout);

            return wmiWrapper;
        }
    }
}
