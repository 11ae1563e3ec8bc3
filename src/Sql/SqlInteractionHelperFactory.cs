using System;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// Factory for helpers that connect to a SQL Server instance and interact with it.
    /// </summary>
    public class SqlInteractionHelperFactory : ISqlInteractionHelperFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SqlInteractionHelperFactory"/> class.
        /// </summary>
        /// <param name="serverConnectionFactory">constructs server connection object.</param>
        /// <param name="sqlMetadataRetriever">Gets the metadata for sql server</param>
        /// <param name="win32">Win32 Api message provider</param>
        public SqlInteractionHelperFactory(
            IServerConnectionFactory serverConnectionFactory,
            ISqlMetadataRetriever sqlMetadataRetriever,
            IWin32 win32)
        {
            // The injected dependencies are stored unchecked; a null here only surfaces when
            // Create hands it to a new helper.
            _serverConnectionFactory = serverConnectionFactory;
            _sqlMetadataRetriever = sqlMetadataRetriever;
            _win32 = win32;
        }

        /// <summary>
        /// Connects to instance using corresponding parameters
        /// </summary>
        /// <param name="connectionInfo">connection Info</param>
        /// <param name="connectionTimeout">time in seconds for connection to server</param>
        /// <param name="useCurrentIdentityForWindowsAuthentication">determines whether authentication will be done using current identity or instance account</param>
        /// <param name="executionTimeout">time in seconds when query timeout</param>
        /// <param name="sqlDatabaseLockTimeout">time in ms the tsql command should wait to aquire a lock. During recovery SQL Server will acquire extensive locks (e.g. Sch-M), but because of parallel queries, the host is unable to detach the database.</param>
        /// <param name="nonPooledConnection">indicates to the server whether the connection will be re-used or destroyed after the connection is closed</param>
        public ISqlInteractionHelper Create(
            ConnectionInfo connectionInfo,
            TimeSpan connectionTimeout,
            bool useCurrentIdentityForWindowsAuthentication,
            TimeSpan executionTimeout,
            TimeSpan sqlDatabaseLockTimeout,
            bool nonPooledConnection)
        {
            // Validation happens here, before any connection object exists, so a bad
            // ConnectionInfo fails fast with an argument exception rather than later during
            // connect.
            if (connectionInfo == null)
                throw new ArgumentNullException("connectionInfo");
            // Both an empty instance name and an empty server name raise the same localized
            // message, so the message alone does not tell which of the two was missing.
            if (string.IsNullOrEmpty(connectionInfo.InstanceName))
                throw new ArgumentException(MetadataLocalization.VirtualSqlServerNameMustBeSpecified);
            if (string.IsNullOrEmpty(connectionInfo.ServerName))
                throw new ArgumentException(MetadataLocalization.VirtualSqlServerNameMustBeSpecified);
            // Every call builds a new helper; the factory only shares its injected retriever,
            // Win32 provider and connection factory, and caches nothing per connection.
            return new SqlInteractionHelper(
                connectionInfo,
                connectionTimeout,
                useCurrentIdentityForWindowsAuthentication,
                executionTimeout,
                sqlDatabaseLockTimeout,
                nonPooledConnection,
                _sqlMetadataRetriever,
                _win32,
                _serverConnectionFactory);
        }

        /// <summary>
        /// constructs server connection object.
        /// </summary>
        readonly IServerConnectionFactory _serverConnectionFactory;

        /// <summary>
        /// Gets the metadata for sql server
        /// </summary>
        readonly ISqlMetadataRetriever _sqlMetadataRetriever;

        /// <summary>
        /// Win32 Api message provider
        /// </summary>
        readonly IWin32 _win32;
    }
}
