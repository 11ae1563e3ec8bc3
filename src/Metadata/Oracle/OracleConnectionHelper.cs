using System;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Oracle;

namespace Replay.Common.Implementation.Metadata.Oracle
{
    /// <summary>
    ///     Converts credentials or instance to connection info for Oracle interaction helper
    /// </summary>
    public static class OracleConnectionHelper
    {
        /// <summary>
        ///     Contains Oracle database's default listener port number.
        /// </summary>
        private const int DefaultListenerPort = 1521;

        /// <summary>
        ///     Converts instance credentials and host name to connection info.
        /// </summary>
        /// <param name="credentials">Instance credentials to convert.</param>
        /// <param name="hostName">Specifies the host name.</param>
        /// <returns>The connection info.</returns>
        public static ConnectionInfo ToConnectionInfo(this InstanceCredentials credentials, string hostName)
        {
            var connectionInfo = new ConnectionInfo()
            {
                HostName = hostName,
                InstanceSid = credentials.InstanceSid,
                InstanceServiceName = credentials.InstanceServiceName,
                UseWindowsAuthentication = credentials.UseWindowsAuthentication,
                UserName = credentials.UserName,
                Password = credentials.PasswordDecrypted,
                Port = credentials.Port,
                TnsNetworkAlias = credentials.TnsNetworkAlias
            };

            return connectionInfo;
        }

        /// <summary>
        ///     Gets the connection information.
        /// </summary>
        /// <param name="metadataCredentials">Metadata credentials.</param>
        /// <param name="instance">The Oracle instance.</param>
        /// <returns> Connection information with max available privileges.</returns>
        public static ConnectionInfo GetConnectionInfo(MetadataCredentials metadataCredentials,
            OracleInstance instance)
        {
            ConnectionInfo connectionInfo = null;

            // Credentials are matched by comparing the instance name with InstanceSid, ignoring
            // case. The first match wins, so duplicate entries after it are ignored.
            if (metadataCredentials != null && metadataCredentials.OracleCredentials != null)
            {
                // InstancesCredentials is dereferenced without a null check, so it must not be
                // null whenever OracleCredentials is set.
                var oracleInstanceCredentials =
                    metadataCredentials.OracleCredentials.InstancesCredentials.FirstOrDefault(x =>
                        instance.Name.Equals(x.InstanceSid, StringComparison.OrdinalIgnoreCase));

                connectionInfo = GetConnectionInfo(oracleInstanceCredentials);
            }

            if (connectionInfo == null)
            {
                // This is used when no credentials are supplied or none match: the local machine
                // name, port 1521, the instance name as SID and OS authentication.
                connectionInfo = new ConnectionInfo
                {
                    HostName = Environment.MachineName,
                    InstanceSid = instance.Name,
                    Port = DefaultListenerPort,
                    UseWindowsAuthentication = true,
                    UserName = "/",
                    Password = string.Empty,
                };
            }

            return connectionInfo;
        }

        /// <summary>
        ///     Gets connection info that Oracle interaction helper can understand.
        /// </summary>
        /// <param name="instanceCredentials">The instance credentials.</param>
        /// <returns>The connection info.</returns>
        public static ConnectionInfo GetConnectionInfo(
            InstanceCredentials instanceCredentials)
        {
            if (instanceCredentials != null)
            {
                // The host name comes from the credentials themselves. When it is null or empty,
                // the resulting connection string carries an empty HOST unless a TNS alias is
                // used.
                return instanceCredentials.ToConnectionInfo(instanceCredentials.HostName);
            }

            return null;
        }
    }
}
