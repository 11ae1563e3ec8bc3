/*
 * Creates NetVault clients, each with its own session id from one static counter shared by all
 * factory instances. Clients are either wrapped in a service or used briefly to check credentials.
 */
using Replay.Common.Contracts.NetVaultClient;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Replay.Common.Implementation.NetVaultClient
{
    public class NetVaultServiceFactory : INetVaultServiceFactory
    {
        private static int _nextSessionId = 1;

        public static INetVaultClient CreateClient(NetVaultCredentials credentials)
        {
            // Interlocked.Increment returns the incremented value, so the first id issued is 2,
            // and concurrent callers get distinct ids.
            var sessionId = (uint)Interlocked.Increment(ref _nextSessionId);
            return new NetVaultClient(sessionId, credentials);
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "It's ok")]
        public INetVaultService Create(NetVaultCredentials credentials)
        {
            return new NetVaultService(CreateClient(credentials));
        }

        /// <summary>
        /// Only an UnauthorizedAccessException from Ping yields false, and any other failure
        /// propagates. The client is disposed in every case.
        /// </summary>
        public bool ValidateCredentials(NetVaultCredentials credentials)
        {
            using (var client = CreateClient(credentials))
            {
                try
                {
                    client.Ping();
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
            }
        }
    }
}
