/*
 * Converts credential and connection data between the contract types and SMO. ToConnectionInfo
 * copies an InstanceCredentials entry into a ConnectionInfo aimed at a given server, or at the
 * local machine by default. ToServerConnection, used by every server connection builder, turns a
 * ConnectionInfo into an SMO ServerConnection for an explicit server name and protocol.
 */
using System;
using Microsoft.SqlServer.Management.Common;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Metadata.Sql
{
    /// <summary>
    /// Extensions for build server connection from different params
    /// </summary>
    public static class ServerConnectionHelper
    {
        /// <summary>
        /// Builds connection info from sql credentials
        /// </summary>
        /// <param name="credentials"></param>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public static ConnectionInfo ToConnectionInfo(this InstanceCredentials credentials, string serverName)
        {
            // The password is stored in its decrypted form, ready for SQL authentication.
            var connectionInfo = new ConnectionInfo
            {
                ServerName = serverName,
                InstanceName = credentials.InstanceName,
                UseWindowsAuthentication = credentials.UseWindowsAuthentication,
                UserName = credentials.UserName,
                Password = credentials.PasswordDecrypted
            };

            return connectionInfo;
        }

        /// <summary>
        /// Builds connection info from sql credentials
        /// </summary>
        /// <param name="credentials"></param>
        /// <returns></returns>
        public static ConnectionInfo ToConnectionInfo(this InstanceCredentials credentials)
        {
            // The local machine name is only a default: RemoteSqlMetadataService.GetConnectionInfo
            // replaces ServerName afterwards with the host or the virtual server.
            return ToConnectionInfo(credentials, Environment.MachineName);
        }

        public static ServerConnection ToServerConnection(this ConnectionInfo connectionInfo, string serverName, NetworkProtocol protocol)
        {
            // serverName is used instead of connectionInfo.ServerName, so each builder can pass
            // its own target, such as a pipe name or server\instance.
            SqlConnectionInfo connInfo = new SqlConnectionInfo
            {
                ServerName = serverName,
                ConnectionProtocol = protocol,
                UseIntegratedSecurity = connectionInfo.UseWindowsAuthentication,
            };

            // Under Windows authentication, UserName and Password are not copied, even when
            // GetConnectionInfo filled them from the default login.
            if (!connectionInfo.UseWindowsAuthentication)
            {
                connInfo.UserName = connectionInfo.UserName;
                connInfo.Password = connectionInfo.Password;
            }
            var result = new ServerConnection(connInfo);
            return result;
        }
    }
}
