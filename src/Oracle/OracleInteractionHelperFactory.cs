/*
 * Validates a ConnectionInfo and builds an OracleInteractionHelper from it. Every helper gets the
 * same connection factory, metadata retriever and Win32 objects that were injected into this
 * factory.
 */
using System;

using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Metadata.Oracle;

namespace Replay.Common.Implementation.Oracle
{
    public class OracleInteractionHelperFactory : IOracleInteractionHelperFactory
    {
        private readonly IOracleConnectionFactory _oracleConnectionFactory;
        private readonly IOracleMetadataRetriever _oracleMetadataRetriever;
        private readonly IWin32 _win32;

        public OracleInteractionHelperFactory(
                                              IOracleConnectionFactory oracleConnectionFactory,
                                              IOracleMetadataRetriever oracleMetadataRetriever,
                                              IWin32 win32)
        {
            _oracleConnectionFactory = oracleConnectionFactory;
            _oracleMetadataRetriever = oracleMetadataRetriever;
            _win32 = win32;
        }

        /// <summary>
        /// The checks run in order: null first, then SID, then host. Each failure throws before any
        /// helper is built.
        /// </summary>
        public IOracleInteractionHelper Create(ConnectionInfo connectionInfo)
        {
            if (connectionInfo == null)
            {
                throw new ArgumentNullException("connectionInfo");
            }

            if (String.IsNullOrEmpty(connectionInfo.InstanceSid))
            {
                throw new ArgumentException(MetadataLocalization.OracleInstanceNameMustBeSpecified);
            }

            // A host name or a TNS network alias is enough on its own. The call is rejected only
            // when both are null or empty, so a ConnectionInfo with just an alias passes.
            if (String.IsNullOrEmpty(connectionInfo.HostName) && String.IsNullOrEmpty(connectionInfo.TnsNetworkAlias))
            {
                throw new ArgumentException(MetadataLocalization.HostNameOrTnsNameMustBeSpecified);
            }

            // A new helper is returned on every call; nothing is cached per connection.
            return new OracleInteractionHelper(connectionInfo, _oracleConnectionFactory, _oracleMetadataRetriever, _win32);
        }
    }
}
