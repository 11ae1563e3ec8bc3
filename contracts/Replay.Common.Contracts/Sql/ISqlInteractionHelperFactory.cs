/*
 * Contract for building ISqlInteractionHelper objects; each returned helper is IDisposable and
 * belongs to the caller.
 */
using System;

namespace Replay.Common.Contracts.Sql
{
    public interface ISqlInteractionHelperFactory
    {
        /// <summary>
        /// Same timeouts and pooling flag as IServerConnectionFactory.Create, plus
        /// useCurrentIdentityForWindowsAuthentication.
        /// </summary>
        ISqlInteractionHelper Create(ConnectionInfo connectionInfo, TimeSpan connectionTimeout,
            bool useCurrentIdentityForWindowsAuthentication, TimeSpan executionTimeout,
            TimeSpan sqlDatabaseLockTimeout, bool nonPooledConnection);
    }
}
