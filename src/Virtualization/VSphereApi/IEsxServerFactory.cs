namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;

    /// <summary>
    /// ESX server factory.
    /// </summary>
    public interface IEsxServerFactory
    {
        /// <summary>
        /// Creates ESX server.
        /// </summary>
        /// <param name="agentMetadataUpdatePeriod">Metadata update period for agent.</param>
        /// <returns>ESX server instance.</returns>
        IEsxServerInternal Create(TimeSpan agentMetadataUpdatePeriod = default(TimeSpan));
    }
}
