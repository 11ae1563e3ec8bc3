using System.Management;
using System.Threading;

namespace Replay.Common.Contracts.WmiApi
{
    /// <summary>
    /// Opens WMI sessions on this machine or on a remote host.
    /// </summary>
    public interface IWmiFactory
    {
        IWmi Create(string rootPath, AuthenticationLevel authenticationLevel);

        IWmi Create(string remoteHost, string userName, string password, bool logExceptions = true);

        IWmi Create(string remoteHost, string userName, string password, int timeoutInMilliseconds, CancellationToken cancellationToken);

        IWmi Create(string remoteHost, string userName, string password, string rootPath, AuthenticationLevel authenticationLevel);

        IWmi Create();
    }
}
