using System;
using System.Management;
using System.Threading;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// Builds WMI facades whose helpers share one session.
    /// </summary>
    public interface IWmiWrapperFactory
    {
        IWmiWrapper Create(string rootPath);

        IWmiWrapper Create(string rootPath, uint retryCount, TimeSpan retryWaitTimeout);

        IWmiWrapper Create(string rootPath, AuthenticationLevel authenticationLevel);

        IWmiWrapper Create(string remoteHost, string userName, string password, bool logExceptions = true);

        IWmiWrapper Create(string remoteHost, string userName, string password, int timeoutInMilliseconds, CancellationToken cancellationToken);

        IWmiWrapper Create(string remoteHost, string userName, string password, string rootPath, AuthenticationLevel authenticationLevel);

        IWmiWrapper Create();
    }
}
