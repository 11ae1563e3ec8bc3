using System.Management;
using System.Threading;

using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.WmiApi
{
    /// <summary>
    /// Высокоуровневое API для работы с WMI
    /// </summary>
    public class WmiFactory : IWmiFactory
    {
        /// <summary>
        /// Создать объект IWmi
        /// </summary>
        public IWmi Create(string rootPath, AuthenticationLevel authenticationLevel)
        {
            // Builds a session on the local machine under the given namespace root and
            // authentication level. No host or credentials are passed.
            return new Wmi(rootPath, authenticationLevel);
        }

        /// <summary>
        /// Создать объект IWmi
        /// </summary>
        public IWmi Create(string remoteHost, string userName, string password,
            bool logExceptions = true)
        {
            // Remote session with explicit credentials. logExceptions is handed straight to the
            // session, so the caller decides whether failures are logged.
            return new Wmi(remoteHost, userName, password, logExceptions);
        }

        /// <summary>
        /// Создать объект IWmi
        /// </summary>
        public IWmi Create(string remoteHost, string userName, string password,
            int timeoutInMilliseconds, CancellationToken cancellationToken)
        {
            // The timeout and cancellation token are handed straight to the session. The factory
            // checks neither value, so zero or negative timeouts reach Wmi as they are.
            return new Wmi(remoteHost, userName, password, timeoutInMilliseconds, cancellationToken);
        }

        /// <summary>
        /// Создать объект IWmi
        /// </summary>
        public IWmi Create(string remoteHost, string userName, string password, string rootPath,
            AuthenticationLevel authenticationLevel)
        {
            return new Wmi(remoteHost, userName, password, rootPath, authenticationLevel);
        }

        /// <summary>
        /// Создать объект IWmi
        /// </summary>
        public IWmi Create()
        {
            // Session with default settings. Host, credentials and namespace come from Wmi's
            // parameterless constructor.
            return new Wmi();
        }
    }
}
